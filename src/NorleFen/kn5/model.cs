using System.Collections.Generic;

namespace NorleFen.kn5 {
    /// <summary>
    /// Values match the int class ids stored in the file; any other id reads no payload after the
    /// node header.
    /// </summary>
    public enum nodeClass {
		Base = 1,
		Mesh = 2,
		SkinnedMesh = 3
	}

    public class model {
		public string path;
		public string name;
		public int version;
		/// <summary>
		/// Read only above version 5; otherwise it stays 0.
		/// </summary>
		public int extra;
		public List<texture> textures = new List<texture>();
		public List<material> materials = new List<material>();
		public List<node> nodes = new List<node>();
	}

	/// <summary>
	/// The data is either in buffer or in the file at cachePath, never both; dataOffset is its
	/// position in the source kn5.
	/// </summary>
	public class texture {
		public string filename;
		public long dataOffset;
		public byte[] buffer;
		public int dataSize;
		public string cachePath;
	}

	public class material {
		public string name = "Default";
		public string shader = "";
		public int blendMode;
		public bool alphaTested;
		public int depthMode;
		public List<Property> properties = new List<Property>();
		public List<Texture> textures = new List<Texture>();

		/// <summary>
		/// Returns the first property with an exactly equal name, or null.
		/// </summary>
		public Property GetPropertyByName(string name) {
			for (int i = 0; i < this.properties.Count; i++) {
				var prop = this.properties[i];
				if (prop.name == name) return prop;
			}
			return null;
		}

		public Texture GetMappingByName(string name) {
			for (int i = 0; i < this.textures.Count; i++) {
				var texture = this.textures[i];
				if (texture.name == name) return texture;
			}
			return null;
		}

		public class Property {
			public string name;
			public float valueA;
			public float[] valueB;
			public float[] valueC;
			public float[] valueD;
		}

		public class Texture {
			public string name;
			public int slot;
			public string filename;
		}
	}

	public class node {
		public string UniqueName;
		/// <summary>
		/// -1 marks the root; any other value is an index into model.nodes.
		/// </summary>
		public int parentID = -1;
		public nodeClass nodeClass;
		public string name = "Default";
		public bool active;
		/// <summary>
		/// Identity by default; only Base nodes replace it from the file.
		/// </summary>
		public float[,] matrix = { { 1f, 0f, 0f, 0f }, { 0f, 1f, 0f, 0f }, { 0f, 0f, 1f, 0f }, { 0f, 0f, 0f, 1f } };

		public List<vertex> vertices = new List<vertex>();
		public List<verticeWeight> verticeWeights = new List<verticeWeight>();
		public List<bone> bones = new List<bone>();
		/// <summary>
		/// One row per triangle with three vertex indices; null until a mesh is read.
		/// </summary>
		public ushort[,] indices;
		public bool visible = true;
		public uint materialID;
		public bool castShadows;
		public bool transparent;
		public uint layer;
		public float lodIn;
		public float lodOut;
		public float[] boundingSphereCenter = new float[3];
		public float boundingSphereRadius;
		public bool renderable = true;

		public struct bone {
			public string name;
			public float[] transform;
		}

		public struct vertex {
			public float[] position;
			public float[] normal;
			public float[] uv;
			public float[] tangent;
		}

		public struct verticeWeight {
			public float[] weights;
			/// <summary>
			/// Bone indices are kept as floats, as they are stored in the file.
			/// </summary>
			public float[] indices;
		}

	}


}
