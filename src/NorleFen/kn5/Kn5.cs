using NorleFen.kn5.fbx;
using System;
using System.IO;

namespace NorleFen.kn5 {
	/// <summary>
	/// With readNode false the node tree is never parsed, so nodes stay empty and the FBX and ini
	/// get no node data.
	/// </summary>
	public class Kn5 {
        model model;
		private Kn5(string filename, bool readNode) {
			Kn5Reader analyzed = new Kn5Reader(filename, readNode);
			this.model = analyzed.model;
		}

		public static Kn5 FromFile(string filename, bool readNode = false) {
			return new Kn5(filename, readNode);
		}

		public void ExportTextures(string dir) {
			Console.WriteLine("Exporting textures");
			Directory.CreateDirectory(dir);

			foreach (var texture in model.textures) {
				// Only the file-name part of each texture name is kept, so two textures with the
				// same name in different folders overwrite each other.
				var target = Path.Combine(dir, Path.GetFileName(texture.filename));
				// Textures above the reader's in-memory limit live in a cache file with an empty
				// buffer, so the cache path must be checked first.
				if (texture.cachePath != null) {
					File.Copy(texture.cachePath, target, true);
				} else {
					File.WriteAllBytes(target, texture.buffer);
				}
			}
		}

		public void ExportFBX(string dir) {
			Directory.CreateDirectory(dir);
			using (var fbxWriter = new FbxWriter(Path.Combine(dir, this.model.name + ".fbx"))) {
				fbxWriter.Export(this.model);
			}

			using (var iniWriter = new FbxIniWriter(Path.Combine(dir, this.model.name + ".fbx.ini"))) {
				iniWriter.Build(this.model);
				iniWriter.Write();
			}
		}
    }
}
