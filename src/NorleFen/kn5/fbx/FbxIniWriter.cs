using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NorleFen.kn5.fbx {
    /// <summary>
    /// The base BinaryWriter is never written to; the text is built in entries and written all at
    /// once by Write.
    /// </summary>
    public class FbxIniWriter : BinaryWriter {

		string filename;

        public FbxIniWriter(string filename) {
			this.filename = filename;
		}

		model model;
		List<IniEntry> entries = new List<IniEntry>();
		public class IniEntry {
			public class property {
				public string Name;
				public string Value;
			}
			public string Section;
			public List<property> properties = new List<property>();
		}

		/// <summary>
		/// Build must run before Write; entries are never cleared, so a second Build adds every
		/// section again.
		/// </summary>
		public void Build(model model) {
			this.model = model;
			Console.WriteLine("Analyzing materials to {0}.fbx.ini", model.name);

			IniEntry header = new IniEntry();
			header.Section = "HEADER";
			header.properties.Add(new IniEntry.property() { Name = "VERSION", Value = "4" });
			this.entries.Add(header);

			BuildMaterial();
			BuildModel();
		}

		void BuildMaterial() {
			IniEntry MaterialList = new IniEntry();
			MaterialList.Section = "MATERIAL_LIST";
			MaterialList.properties.Add(new IniEntry.property() { Name = "COUNT", Value = model.materials.Count.ToString() });
			this.entries.Add(MaterialList);

			foreach (var mat in model.materials) {
				IniEntry Material = new IniEntry();
				// Materials are distinct objects, so IndexOf gives list position, which is the
				// index a node's materialID refers to.
				Material.Section = "MATERIAL_" + this.model.materials.IndexOf(mat);
				Material.properties.Add(new IniEntry.property() { Name = "NAME", Value = mat.name });
				Material.properties.Add(new IniEntry.property() { Name = "SHADER", Value = mat.shader });
				Material.properties.Add(new IniEntry.property() { Name = "ALPHABLEND", Value = mat.blendMode.ToString() });
				Material.properties.Add(new IniEntry.property() { Name = "ALPHATEST", Value = (mat.alphaTested ? 1 : 0).ToString() });
				// DEPTHMODE stays 0 for files of version 4 or lower, where it is never read.
				Material.properties.Add(new IniEntry.property() { Name = "DEPTHMODE", Value = mat.depthMode.ToString() });

				Material.properties.Add(new IniEntry.property() { Name = "VARCOUNT", Value = mat.properties.Count.ToString() });
				foreach (var prop in mat.properties) {
					Material.properties.Add(new IniEntry.property() { Name = "VAR_" + mat.properties.IndexOf(prop) + "_NAME", Value = prop.name });
					// Invariant culture keeps the decimal point a dot, so commas only separate
					// vector parts.
					Material.properties.Add(new IniEntry.property() { Name = "VAR_" + mat.properties.IndexOf(prop) + "_FLOAT1", Value = prop.valueA.ToString(CultureInfo.InvariantCulture) });
					Material.properties.Add(new IniEntry.property() { Name = "VAR_" + mat.properties.IndexOf(prop) + "_FLOAT2", Value = string.Format(CultureInfo.InvariantCulture, "{0},{1}", prop.valueB[0], prop.valueB[1]) });
					Material.properties.Add(new IniEntry.property() { Name = "VAR_" + mat.properties.IndexOf(prop) + "_FLOAT3", Value = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", prop.valueC[0], prop.valueC[1], prop.valueC[2]) });
					Material.properties.Add(new IniEntry.property() { Name = "VAR_" + mat.properties.IndexOf(prop) + "_FLOAT4", Value = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", prop.valueD[0], prop.valueD[1], prop.valueD[2], prop.valueD[3]) });
				}

				Material.properties.Add(new IniEntry.property() { Name = "RESCOUNT", Value = mat.textures.Count.ToString() });
				foreach (var tex in mat.textures) {
					Material.properties.Add(new IniEntry.property() { Name = "RES_" + mat.textures.IndexOf(tex) + "_NAME", Value = tex.name });
					Material.properties.Add(new IniEntry.property() { Name = "RES_" + mat.textures.IndexOf(tex) + "_SLOT", Value = tex.slot.ToString() });
					Material.properties.Add(new IniEntry.property() { Name = "RES_" + mat.textures.IndexOf(tex) + "_TEXTURE", Value = tex.filename });
				}

				this.entries.Add(Material);
			}
		}

		void BuildModel() {
			IniEntry entry;

			foreach (var model_node in model.nodes) {
				// Ancestor names are joined with underscores, e.g. root "car", child "body",
				// grandchild "door" gives "car_body_door".
				var objectfullname = model_node.parentID == -1 ? model_node.name : getObjectNameParentName(model_node.parentID, model_node.name);
				if (model_node.nodeClass == nodeClass.Base) {
					entry = new IniEntry();
					entry.Section = "model_FBX: " + this.model.name + ".fbx_" + objectfullname;
					entry.properties.Add(new IniEntry.property() { Name = "ACTIVE", Value = (model_node.active ? 1 : 0).ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "PRIORITY", Value = "0" });
				} else {
					// Mesh nodes get two sections: the node path itself and the path with the node
					// name appended again, e.g. "car_body" and "car_body_body".
					var mesh_node = new IniEntry();
					mesh_node.Section = "model_FBX: " + this.model.name + ".fbx_" + objectfullname;
					mesh_node.properties.Add(new IniEntry.property() { Name = "ACTIVE", Value = (model_node.active ? 1 : 0).ToString() });
					mesh_node.properties.Add(new IniEntry.property() { Name = "PRIORITY", Value = model_node.layer.ToString() });

					// The root's name is dropped from the prefix, e.g. model "m", root "car":
					// "model_FBX: m.fbx_car_body" becomes "model_FBX: m.fbx_body".
					mesh_node.Section = mesh_node.Section.Replace("model_FBX: " + this.model.name + ".fbx_" + this.model.nodes[0].name, "model_FBX: " + this.model.name + ".fbx");
					this.entries.Add(mesh_node);


					entry = new IniEntry();
					entry.Section = "model_FBX: " + this.model.name + ".fbx_" + objectfullname + "_" + model_node.name;
					entry.properties.Add(new IniEntry.property() { Name = "ACTIVE", Value = (model_node.active ? 1 : 0).ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "PRIORITY", Value = model_node.layer.ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "VISIBLE", Value = (model_node.visible ? 1 : 0).ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "TRANSPARENT", Value = (model_node.transparent ? 1 : 0).ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "CAST_SHADOWS", Value = (model_node.castShadows ? 1 : 0).ToString() });
					entry.properties.Add(new IniEntry.property() { Name = "LOD_IN", Value = model_node.lodIn.ToString(CultureInfo.InvariantCulture) });
					entry.properties.Add(new IniEntry.property() { Name = "LOD_OUT", Value = model_node.lodOut.ToString(CultureInfo.InvariantCulture) });
					entry.properties.Add(new IniEntry.property() { Name = "RENDERABLE", Value = (model_node.renderable ? 1 : 0).ToString() });
				}

				// For the root itself this turns "model_FBX: m.fbx_car" into "model_FBX: m.fbx".
				entry.Section = entry.Section.Replace("model_FBX: " + this.model.name + ".fbx_" + this.model.nodes[0].name, "model_FBX: " + this.model.name + ".fbx");
				this.entries.Add(entry);
			}
		}

		/// <summary>
		/// Walks parent indices up to the root; this ends because every parent index is lower than
		/// its child's.
		/// </summary>
		string getObjectNameParentName(int index, string name = "") {
			var model_node = this.model.nodes[index];
			name = model_node.name + "_" + name;
			if (model_node.parentID != -1) {
				name = getObjectNameParentName(model_node.parentID, name);
			}

			return name;
		}

		public void Write() {
			// Sections are separated by a blank line, and lines always end in "\n" whatever the
			// platform.
			string txt = "";
			foreach (var entry in this.entries) {
				txt += "[" + entry.Section + "]\n";
				foreach (var prop in entry.properties) {
					txt += prop.Name + "=" + prop.Value + "\n";
				}
				txt += "\n";
			}
			File.WriteAllText(this.filename, txt);
		}

	}
}
