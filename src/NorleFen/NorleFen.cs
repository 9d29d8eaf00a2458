using NorleFen.acd;
using NorleFen.bank;
using NorleFen.kn5;
using System;
using System.IO;
using System.Windows.Forms;

namespace NorleFen {
    class NorleFen {
        static void Main(string[] args) {
            // With no arguments the tool exits without any message.
            if (args.Length == 0) return;

            string filename = args[0];
            string path = Path.GetDirectoryName(filename);
            string name = Path.GetFileNameWithoutExtension(filename);
            string ext = Path.GetExtension(filename).ToLower();

            // A path that is neither an existing file nor a directory is ignored silently.
            if (!File.Exists(filename) && !Directory.Exists(filename)) return;

            switch (ext) {
                // An empty extension is taken as a folder to pack, and it is refused unless it
                // holds car.ini.
                case "":
                    if (!File.Exists(Path.Combine(filename, "car.ini"))) {
                        MessageBox.Show("This folder is not valid AssettoCorsa database files.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                    var dbName = Path.GetFileName(filename);
                    Acd file = Acd.FromDirectory(filename);

                    // "--dp" counts only as the exact second argument; with any other or a third
                    // argument the folder is packed normally.
                    bool unpacked = args.Length == 2 && (args[1] == "--dp");
                    file.Save(Path.Combine(path, dbName + ".acd"), unpacked);
                    break;
                case ".acd":
                    // Output always goes to a "data" folder beside the archive, whatever the
                    // archive is called.
                    Acd.FromFile(filename).ExportDirectory(Path.Combine(path, "data"));
                    break;
                case ".kn5":
                    // With "--protect" the file is rebuilt in place and nothing is exported.
                    var protect = args.Length == 2 && (args[1] == "--protect");
                    if (protect) {
                        new Kn5Locker(filename);
                        return;
                    }

                    path = Path.Combine(path, "fbx");

                    try
                    {
                        var model = AcTools.Kn5File.Kn5.FromFile(filename);

                        Console.WriteLine("Exporting textures...");
                        Directory.CreateDirectory(Path.Combine(path, "texture"));
                        model.ExportTextures(Path.Combine(path, "texture"));

                        Console.WriteLine("Exporting FBX...");
                        model.ExportFbxWithIni(Path.Combine(path, name + ".fbx"));
                    }
                    catch
                    {
                        // Any exception from the first reader lands here; this reader reads the
                        // node tree, and a failure here is not caught.
                        Console.WriteLine("Failed to read, retry in legacy mode...");
                        var model = Kn5.FromFile(filename, true);
                        model.ExportTextures(Path.Combine(path, "texture"));
                        model.ExportFBX(path);
                    }
                    
                    break;
                case ".bank":
                    Bank.FromFile(filename).ExportDirectory(Path.Combine(path, "src"), true);
                    break;
            }
        }
    }
}
