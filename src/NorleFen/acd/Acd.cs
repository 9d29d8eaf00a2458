using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorleFen.acd {
    public class Acd {
        string directory;
        List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();

        public static Acd FromDirectory(string directory) {
            var acd = new Acd { directory = directory };
            foreach (var file in Directory.GetFiles(directory)) {
                acd.entries.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(file), File.ReadAllBytes(file)));
            }
            return acd;
        }

        public static Acd FromFile(string filename) {
            Console.WriteLine("Unpacking {0}", filename);
            var acd = new Acd();
            var key = Key(filename);
            using (var stream = new BinaryReader(File.OpenRead(filename))) {
                if (stream.ReadInt32() == -1111) stream.ReadInt32();
                else stream.BaseStream.Position = 0;

                while (stream.BaseStream.Position < stream.BaseStream.Length) {
                    var name = Encoding.ASCII.GetString(stream.ReadBytes(stream.ReadInt32()));
                    var data = new byte[stream.ReadInt32()];
                    for (int i = 0; i < data.Length; i++) {
                        data[i] = (byte)(stream.ReadInt32() - key[i % key.Length]);
                    }
                    acd.entries.Add(new KeyValuePair<string, byte[]>(name, data));
                }
            }
            return acd;
        }

        public void Save(string filename, bool unpacked) {
            Console.WriteLine("Packing {0}", filename);
            var key = Key(filename);
            using (var writer = new BinaryWriter(File.Create(filename))) {
                foreach (var entry in entries) {
                    writer.Write(entry.Key.Length);
                    writer.Write(Encoding.ASCII.GetBytes(entry.Key));
                    writer.Write(entry.Value.Length);
                    for (int i = 0; i < entry.Value.Length; i++) {
                        writer.Write((entry.Value[i] + key[i % key.Length]) & 0xFF);
                    }
                }
            }
            if (!unpacked) Directory.Delete(directory, true);
        }

        public void ExportDirectory(string directory) {
            Directory.CreateDirectory(directory);
            foreach (var entry in entries) {
                Console.WriteLine("Exporting {0}", entry.Key);
                File.WriteAllBytes(Path.Combine(directory, Path.GetFileName(entry.Key)), entry.Value);
            }
        }

        static string Key(string filename) {
            var c = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(filename))).Select(x => (int)x).ToArray();
            int n = c.Length;
            int k1 = c.Sum();
            int k2 = 0;
            for (int i = 0; i < n - 1; i += 2) k2 = k2 * c[i] - c[i + 1];
            int k3 = 0;
            for (int i = 1; i < n - 3; i += 3) k3 = k3 * c[i] / (c[i + 1] + 27) - 27 - c[i - 1];
            int k4 = 0x1683;
            for (int i = 1; i < n; i++) k4 -= c[i];
            int k5 = 0x42;
            for (int i = 1; i < n - 4; i += 4) k5 = (c[i - 1] + 15) * ((c[i] + 15) * k5) + 22;
            int k6 = 0x65;
            for (int i = 0; i < n - 2; i += 2) k6 -= c[i];
            int k7 = 0xAB;
            for (int i = 0; i < n - 2; i += 2) k7 %= c[i];
            int k8 = 0xAB;
            for (int i = 0; i < n - 1; i++) k8 = k8 / c[i] + c[i + 1];
            return string.Join("-", new[] { k1, k2, k3, k4, k5, k6, k7, k8 }.Select(k => k & 0xFF));
        }
    }
}
