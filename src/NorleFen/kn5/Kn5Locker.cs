using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NorleFen.kn5 {
	/// <summary>
	/// Copies a kn5 into a temp file, mirroring every read, with protectionMark appended to each
	/// material name, then swaps it in and keeps the source as .orig.kn5.
	/// </summary>
	public class Kn5Locker {
		public model model;
		BinaryReader stream;
		BinaryWriter writer;
		byte[] protectionMark = new byte[6] { 0xE5, 0x8D, 0x8D, 0x0, 0x0, 0x0 };
		string tmpName;

		public Kn5Locker(string filename) {
			Console.WriteLine("Re-Building {0}", filename);
			model = new model();
			model.path = Path.GetDirectoryName(Path.GetFullPath(filename)) + Path.DirectorySeparatorChar;
			model.name = Path.GetFileNameWithoutExtension(filename);
			tmpName = model.path + model.name + "_tmp";
			// A stale temp file is removed because OpenOrCreate does not truncate, so old bytes
			// would otherwise remain past the new end.
			if (File.Exists(tmpName)) File.Delete(tmpName);
			using (stream = new BinaryReader(File.OpenRead(filename))) {
				using (writer = new BinaryWriter(File.Open(tmpName, FileMode.OpenOrCreate, FileAccess.Write))) {

					string magic = Encoding.UTF8.GetString(ReadStr(stream, 6, writer));
					if (magic == "sc6969") {
						model.version = stream.ReadInt32();
						writer.Write(model.version);
						// The extra int exists only above version 5; this test must match
						// Kn5Reader or every later offset shifts.
						if (model.version > 5) {
							model.extra = stream.ReadInt32();
							writer.Write(model.extra);
						}

						int length = stream.ReadInt32();
						writer.Write(length);
						for (int i = 0; i < length; i++) {
							writer.Write(stream.ReadInt32());
							var texture = new texture();
							int filenameLength = stream.ReadInt32();
							var filenameBuff = ReadStr(stream, filenameLength);
							texture.filename = Encoding.UTF8.GetString(filenameBuff);
							writer.Write(filenameLength);
							writer.Write(filenameBuff);
							int datasize = stream.ReadInt32();
							writer.Write(datasize);
							texture.buffer = stream.ReadBytes(datasize);
							writer.Write(texture.buffer);
							this.model.textures.Add(texture);
						}

						length = stream.ReadInt32();
						writer.Write(length);
						readMaterial(length);

						// The node tree is one root with children nested depth-first; -1 marks the
						// root.
						readNodes(-1);
					}
				}
			}
			

			stream.Close();
			writer.Close();

			// If .orig.kn5 exists, any key other than Y discards the rebuilt file and leaves the
			// source untouched.
			var newName = model.path + model.name + ".orig.kn5";
			if (File.Exists(newName)) {
				Console.WriteLine("\"" + model.name + ".orig.kn5\" already exists. overwrite? Y/N");
				if (Console.ReadKey(true).Key == ConsoleKey.Y) {
					File.Delete(newName);
					File.Move(filename, newName);
					File.Move(tmpName, filename);
				} else {
					File.Delete(tmpName);
				}
			} else {
				File.Move(filename, newName);
				File.Move(tmpName, filename);
			}
		}

		public void readMaterial(int length) {
			for (int i = 0; i < length; i++) {
				var material = new material();
				int nameLength = stream.ReadInt32();
				byte[] nameBytes = ReadStr(stream, nameLength);
				material.name = Encoding.UTF8.GetString(nameBytes);
				// A name containing this character stops the run; the temp file is removed and the
				// process exits with code 0.
				if (material.name.IndexOf("卍") >= 0) {
					stream.Close();
					writer.Close();
					File.Delete(tmpName);
					Console.WriteLine("[ERROR] This file is protected.");
					Console.WriteLine("Please press any key to exit...");
					Console.ReadKey(true);
					System.Environment.Exit(0);
				}

				// The length prefix grows by the mark length to match the bytes written, e.g. a
				// 5-byte name is written with length 11.
				writer.Write(nameLength + protectionMark.Length);
				nameBytes = nameBytes.Concat(protectionMark).ToArray();
				writer.Write(nameBytes);

				// With a writer and withCounter set, ReadStr copies the length prefix and the
				// bytes unchanged.
				material.shader = Encoding.UTF8.GetString(ReadStr(stream, stream.ReadInt32(), writer, true));
				writer.Write(stream.ReadByte());
				writer.Write(stream.ReadBoolean());
				// Files above version 4 carry one more int here, which Kn5Reader reads as depth
				// mode.
				if (model.version > 4) {
					writer.Write(stream.ReadInt32());
				}
				var matCount = stream.ReadInt32();
				writer.Write(matCount);
				for (int ii = 0; ii < matCount; ii++) {
					var property = new material.Property();

					property.name = Encoding.UTF8.GetString(ReadStr(stream, stream.ReadInt32(), writer, true));
					// 40 bytes are the ten floats Kn5Reader reads as valueA to valueD (1 + 2 + 3 +
					// 4).
					writer.Write(stream.ReadBytes(40));
					material.properties.Add(property);
				}
				matCount = stream.ReadInt32();
				writer.Write(matCount);
				for (int ii = 0; ii < matCount; ii++) {
					var texture = new material.Texture();

					var nameSize = stream.ReadInt32();
					var nameBuff = ReadStr(stream, nameSize);
					texture.name = Encoding.UTF8.GetString(nameBuff);
					writer.Write(nameSize);
					writer.Write(nameBuff);


					texture.slot = stream.ReadInt32();
					writer.Write(texture.slot);

					texture.filename = Encoding.UTF8.GetString(ReadStr(stream, stream.ReadInt32(), writer, true));

					material.textures.Add(texture);
				}
				this.model.materials.Add(material);
			}
		}

		public void readNodes(int parentID) {
			var nodeClassID = stream.ReadInt32();
			writer.Write(nodeClassID);
			var node = new node();
			node.parentID = parentID;
			node.nodeClass = (nodeClass)nodeClassID;
			var nameSize = stream.ReadInt32();
			var nameBuff = ReadStr(stream, nameSize);
			node.name = Encoding.UTF8.GetString(nameBuff);
			writer.Write(nameSize);
			writer.Write(nameBuff);
			var childrenNum = stream.ReadInt32();
			writer.Write(childrenNum);
			// This byte is the node's active flag.
			writer.Write(stream.ReadByte());

			int tmp = 0;
			switch (node.nodeClass) {
				case nodeClass.Base:
					// 64 bytes are the 4x4 float matrix.
					writer.Write(stream.ReadBytes(64));
					break;
				case nodeClass.Mesh:
					// These 3 bytes are the castShadows, visible and transparent flags.
					writer.Write(stream.ReadBytes(3));

					// vertices
					tmp = stream.ReadInt32();
					writer.Write(tmp);
					// Each vertex is 11 floats (position 3, normal 3, uv 2, tangent 3), so 100
					// vertices are 4400 bytes.
					writer.Write(stream.ReadBytes(11*4*tmp));

					// indices
					tmp = stream.ReadInt32();
					writer.Write(tmp);
					// The count is single ushort indices, not triangles, so each costs 2 bytes.
					writer.Write(stream.ReadBytes(2 * tmp));

					// 33 bytes: materialID, layer, lodIn, lodOut (16), sphere centre and radius
					// (16), renderable flag (1).
					writer.Write(stream.ReadBytes(33));
					break;
				case nodeClass.SkinnedMesh:
					writer.Write(stream.ReadBytes(3));

					// bones
					tmp = stream.ReadInt32();
					writer.Write(tmp);

					for (int ii = 0; ii < tmp; ii++) {
						ReadStr(stream, stream.ReadInt32(), writer, true);
						writer.Write(stream.ReadBytes(16*4));
					}

					// vertices
					tmp = stream.ReadInt32();
					writer.Write(tmp);
					// A skinned vertex is 19 floats: the 11 of a mesh vertex plus 4 weights and 4
					// bone indices.
					writer.Write(stream.ReadBytes(19*4*tmp));

					// indices
					tmp = stream.ReadInt32();
					writer.Write(tmp);
					writer.Write(stream.ReadBytes(2 * tmp));

					// 16 bytes: materialID, layer, lodIn, lodOut; skinned nodes have no bounding
					// sphere or renderable byte.
					writer.Write(stream.ReadBytes(16));

					break;
			}
			this.model.nodes.Add(node);
			// Each node is added before its children are read, so a parent's index is always lower
			// than its children's.
			int id = this.model.nodes.IndexOf(node);

			for (int i = 0; i < childrenNum; i++)
				readNodes(id);
		}

		/// <summary>
		/// Reads len bytes; with a writer they are copied, and the length is written first only
		/// when withCounter is set.
		/// </summary>
		public static byte[] ReadStr(BinaryReader str, int len, BinaryWriter writer = null, bool withCounter = false) {
			if (writer != null && withCounter) {
				writer.Write(len);
			}
			var n = new byte[len];
			str.Read(n, 0, len);
			if (writer != null)
				writer.Write(n);
			return n;
		}
	}
}
