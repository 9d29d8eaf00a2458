using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NorleFen.kn5 {
    public class Kn5Reader {
        /// <summary>
        /// 16,777,216 bytes is 16 MiB; textures up to this size stay in memory, larger ones are
        /// spooled to disk.
        /// </summary>
        const int InMemoryThreshold = 16777216;
        public model model;
        BinaryReader stream;

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops; a zero read before the
        /// count is reached throws.
        /// </summary>
        static void CopyExactly(Stream src, Stream dst, long bytes) {
			var buffer = new byte[1048576];
			long remaining = bytes;
			while (remaining > 0) {
				int toRead = (int)Math.Min(buffer.Length, remaining);
				int read = src.Read(buffer, 0, toRead);
				if (read == 0) throw new EndOfStreamException();
				dst.Write(buffer, 0, read);
				remaining -= read;
			}
		}

        public Kn5Reader(string filename, bool readNode) {
			Console.WriteLine("Analyzing {0}", filename);
			using (stream = new BinaryReader(File.OpenRead(filename))) {

				string magic = ReadStr(stream, 6);
				// Any other header leaves model null and nothing more is read.
				if (magic == "sc6969") {
					this.model = new model();
					this.model.path = Path.GetDirectoryName(filename) + "\\";
					this.model.name = Path.GetFileNameWithoutExtension(filename);
					this.model.version = stream.ReadInt32();
					if (this.model.version > 5) {
						this.model.extra = stream.ReadInt32();
					}

					int length = stream.ReadInt32();

					for (int i = 0; i < length; i++) {
						// Only entries whose leading value is 1 carry a name and data; any other
						// value is skipped with nothing more read.
						if (stream.ReadUInt32() == 1) {
							var texture = new texture();
							texture.filename = ReadStr(stream, (int)stream.ReadUInt32());
							texture.dataSize = stream.ReadInt32();
							texture.dataOffset = stream.BaseStream.Position;
							if (texture.dataSize <= InMemoryThreshold) {
								texture.buffer = stream.ReadBytes(texture.dataSize);
								// ReadBytes returns a short array at end of stream; this check
								// turns truncation into an exception.
								if (texture.buffer.Length != texture.dataSize) throw new EndOfStreamException();
							} else {
								var cacheDir = Path.Combine(Path.GetTempPath(), "TextureCache");
								Directory.CreateDirectory(cacheDir);
								// The cache is named by the texture's file name in one shared temp
								// folder, and File.Create overwrites a file already there.
								var cachePath = Path.Combine(cacheDir, Path.GetFileName(texture.filename) + ".bin");
								using (FileStream cache = File.Create(cachePath)) {
									CopyExactly(stream.BaseStream, cache, texture.dataSize);
								}
								texture.cachePath = cachePath;
								texture.buffer = new byte[0];
							}
							this.model.textures.Add(texture);
						}
					}

					length = stream.ReadInt32();
					readMaterial(length);
					// Without readNode, nodes stay empty.
					if (readNode) readNodes(-1);
				}
			}
		}

		public void readMaterial(int length) {
			for (int i = 0; i < length; i++) {
				var material = new material();
				material.name = ReadStr(stream, stream.ReadInt32());
				material.shader = ReadStr(stream, stream.ReadInt32());
				material.blendMode = stream.ReadByte();
				material.alphaTested = stream.ReadBoolean();
				// This check runs after blend mode and alpha test are read; the exit ends the
				// whole process after a key press.
				if (material.name.IndexOf("卍") >= 0) {
					stream.Close();
					Console.WriteLine("[ERROR] This file is protected.");
					Console.WriteLine("Please press any key to exit...");
					Console.ReadKey(true);
					System.Environment.Exit(0);
				}
				if (this.model.version > 4) {
					material.depthMode = stream.ReadInt32();
				}
				var matCount = stream.ReadInt32();
				for (int ii = 0; ii < matCount; ii++) {
					var property = new material.Property {
						name = ReadStr(stream, stream.ReadInt32()),
						valueA = stream.ReadSingle(),
						valueB = new [] { stream.ReadSingle(), stream.ReadSingle() },
						valueC = new [] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
						valueD = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() }
					};
					material.properties.Add(property);
				}
				matCount = stream.ReadInt32();
				for (int ii = 0; ii < matCount; ii++) {
					var texture = new material.Texture {
						name = ReadStr(stream, stream.ReadInt32()),
						slot = stream.ReadInt32(),
						filename = ReadStr(stream, stream.ReadInt32())
					};
					material.textures.Add(texture);
				}

				this.model.materials.Add(material);
			}
		}

		public void readNodes(int parentID) {
			var node = new node();
			node.parentID = parentID;
			node.nodeClass = (nodeClass)stream.ReadInt32();
			node.name = ReadStr(stream, stream.ReadInt32());
			var childrenNum = stream.ReadInt32();
			node.active = stream.ReadBoolean();

			uint length = 0;
			switch (node.nodeClass) {
				case nodeClass.Base:
					for (int ii = 0; ii < 4; ii++)
						for (int iii = 0; iii < 4; iii++) {
							node.matrix[ii, iii] = stream.ReadSingle();
						}
					break;
				case nodeClass.Mesh:
					node.castShadows = stream.ReadBoolean();
					node.visible = stream.ReadBoolean();
					node.transparent = stream.ReadBoolean();
					length = stream.ReadUInt32();
					for (int ii = 0; ii < length; ii++) {
						var vertex = new node.vertex {
							position = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
							normal = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
							uv = new[] { stream.ReadSingle(), stream.ReadSingle() },
							tangent = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() }
						};
						node.vertices.Add(vertex);
					}

					// The file stores single indices, so the count is divided into triangles; e.g.
					// 10 gives 3 triangles and 2 indices are left unread.
					length = stream.ReadUInt32() / 3;
					node.indices = new ushort[length, 3];
					for (int ii = 0; ii < length; ii++) {
						for (int jj = 0; jj < 3; jj++) {
							node.indices[ii, jj] = stream.ReadUInt16();
						}
					}
					node.materialID = stream.ReadUInt32();
					node.layer = stream.ReadUInt32();
					node.lodIn = stream.ReadSingle();
					node.lodOut = stream.ReadSingle();
					node.boundingSphereCenter = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() };
					node.boundingSphereRadius = stream.ReadSingle();
					node.renderable = stream.ReadBoolean();

					break;
				case nodeClass.SkinnedMesh:
					node.castShadows = stream.ReadBoolean();
					node.visible = stream.ReadBoolean();
					node.transparent = stream.ReadBoolean();
					length = stream.ReadUInt32();

					for (int ii = 0; ii < length; ii++) {
						var bone = new node.bone {name = ReadStr(stream, stream.ReadInt32()), transform = new float[16]};

						for (int jj = 0; jj < 16; jj++) {
							bone.transform[jj] = stream.ReadSingle();
						}
						node.bones.Add(bone);
					}

					length = stream.ReadUInt32();
					for (int ii = 0; ii < length; ii++) {
						var vertex = new node.vertex {
							position = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
							normal = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
							uv = new[] { stream.ReadSingle(), stream.ReadSingle() },
							tangent = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() }
						};
						node.vertices.Add(vertex);

						var vw = new node.verticeWeight {
							weights = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() },
							indices = new[] { stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle() }
						};

						node.verticeWeights.Add(vw);
					}

					length = stream.ReadUInt32() / 3;
					node.indices = new ushort[length, 3];
					for (int ii = 0; ii < length; ii++) {
						for (int jj = 0; jj < 3; jj++) {
							node.indices[ii, jj] = stream.ReadUInt16();
						}
					}
					node.materialID = stream.ReadUInt32();
					node.layer = stream.ReadUInt32();
					node.lodIn = stream.ReadSingle();
					node.lodOut = stream.ReadSingle();

					// Skinned meshes store no renderable flag, so it is always set.
					node.renderable = true;

					break;
			}
			this.model.nodes.Add(node);
			int id = this.model.nodes.IndexOf(node);

			for (int i = 0; i < childrenNum; i++) {
				readNodes(id);
			}
		}

		/// <summary>
		/// Decodes exactly len bytes as UTF-8; a negative len throws.
		/// </summary>
		public static string ReadStr(BinaryReader str, int len) {
			var n = new byte[len];
			str.Read(n, 0, len);
			return Encoding.UTF8.GetString(n);
		}

	}
}
