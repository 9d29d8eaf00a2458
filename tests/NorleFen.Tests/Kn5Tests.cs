using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NorleFen.Tests {
    public class Kn5Tests {
        static readonly byte[] Texture = Encoding.ASCII.GetBytes("DDS texture");
        static readonly float[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        // A kn5 whose root "car" holds a Base "body" (turned 90 degrees about Z, moved by 1,2,3)
        // with a Mesh "hull" (material carpaint) under it, and a SkinnedMesh "driver" (material glass).
        static string WriteKn5(string dir) {
            var filename = Path.Combine(dir, "mycar.kn5");
            using (var w = new BinaryWriter(File.Create(filename))) {
                Action<string> str = s => { w.Write(Encoding.UTF8.GetByteCount(s)); w.Write(Encoding.UTF8.GetBytes(s)); };
                Action<float[]> floats = values => { foreach (var v in values) w.Write(v); };
                Action<bool> mesh = skinned => {
                    w.Write(new byte[] { 1, 1, 0 });
                    if (skinned) {
                        w.Write(2);
                        str("DRIVER:HIPS");
                        floats(Identity);
                        str("DRIVER:NECK_1");
                        floats(Identity);
                    }
                    w.Write(3);
                    foreach (var p in new[] { new float[] { 0, 0, 0, 0, 0.25f }, new float[] { 1, 0, 0, 1, 0.25f }, new float[] { 0, 1, 0, 0, 1 } }) {
                        floats(new[] { p[0], p[1], p[2], 0, 0, 1, p[3], p[4], 1, 0, 0 });
                        if (skinned) floats(new float[] { 1, 0, 0, 0, 0, 0, 0, 0 });
                    }
                    w.Write(3);
                    foreach (ushort i in new[] { 0, 1, 2 }) w.Write(i);
                    w.Write(skinned ? 1 : 0);
                    w.Write(0);
                    floats(new float[] { 0, 500.5f });
                };

                w.Write(Encoding.ASCII.GetBytes("sc6969"));
                w.Write(6);
                w.Write(0);
                w.Write(1);
                w.Write(1);
                str("paint.dds");
                w.Write(Texture.Length);
                w.Write(Texture);
                w.Write(2);
                foreach (var name in new[] { "carpaint", "glass" }) {
                    str(name);
                    str("ksPerPixel");
                    w.Write((byte)0);
                    w.Write(false);
                    w.Write(0);
                    w.Write(1);
                    str("ksDiffuse");
                    floats(new float[] { 0.5f, 0.25f, 1.5f, 0, 0, 0, 0, 0, 0, 0 });
                    w.Write(1);
                    str("txDiffuse");
                    w.Write(0);
                    str("paint.dds");
                }
                w.Write(1); str("car"); w.Write(2); w.Write(true); floats(Identity);
                w.Write(1); str("body"); w.Write(1); w.Write(true); floats(new float[] { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1 });
                w.Write(2); str("hull"); w.Write(0); w.Write(true); mesh(false);
                floats(new float[] { 0, 0, 0, 1 });
                w.Write(true);
                w.Write(3); str("driver"); w.Write(0); w.Write(true); mesh(true);
            }
            return filename;
        }

        [Fact]
        public void ExportWritesTexturesFbxAndIni() {
            var dir = Program.TempDir();
            WriteKn5(dir);

            Program.Run(dir, "mycar.kn5");

            Assert.Equal(Texture, File.ReadAllBytes(Path.Combine(dir, "fbx", "texture", "paint.dds")));
            Assert.Equal("Kaydara FBX Binary  \0", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "fbx", "mycar.fbx")), 0, 21));
            var ini = File.ReadAllText(Path.Combine(dir, "fbx", "mycar.fbx.ini"));
            Assert.Contains("[MATERIAL_LIST]\nCOUNT=2\n", ini);
            Assert.Contains("[MATERIAL_1]\nNAME=glass\n", ini);
            Assert.Contains("VAR_0_FLOAT1=0.5\nVAR_0_FLOAT2=0.25,1.5\n", ini);
            Assert.Contains("LOD_OUT=500.5\n", ini);
            Assert.Contains("[model_FBX: mycar.fbx_body_hull_hull]\n", ini);
            Assert.Contains("[model_FBX: mycar.fbx_driver]\n", ini);
        }

        class Record {
            public string Name;
            public List<object> Properties = new List<object>();
            public List<Record> Children = new List<Record>();

            public IEnumerable<Record> All() {
                return new[] { this }.Concat(Children.SelectMany(c => c.All()));
            }
        }

        static Record ReadRecord(BinaryReader r) {
            uint end = r.ReadUInt32();
            int count = r.ReadInt32();
            r.ReadInt32();
            var record = new Record { Name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte())) };
            if (end == 0) return null;
            for (int i = 0; i < count; i++) {
                char type = (char)r.ReadByte();
                if (type == 'I') record.Properties.Add(r.ReadInt32());
                else if (type == 'L') record.Properties.Add(r.ReadInt64());
                else if (type == 'D') record.Properties.Add(r.ReadDouble());
                else if (type == 'S') record.Properties.Add(Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())));
                else {
                    int length = r.ReadInt32();
                    Assert.Equal(0, r.ReadInt32());
                    r.ReadInt32();
                    if (type == 'i') record.Properties.Add(Enumerable.Range(0, length).Select(_ => r.ReadInt32()).ToArray());
                    else record.Properties.Add(Enumerable.Range(0, length).Select(_ => r.ReadDouble()).ToArray());
                }
            }
            if (r.BaseStream.Position < end) {
                for (Record child; (child = ReadRecord(r)) != null;) record.Children.Add(child);
            }
            Assert.Equal(end, r.BaseStream.Position);
            return record;
        }

        [Fact]
        public void FbxRecordsHoldTheTreeMeshesAndMaterials() {
            var dir = Program.TempDir();
            WriteKn5(dir);
            Program.Run(dir, "mycar.kn5");

            var file = new Record();
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(dir, "fbx", "mycar.fbx")))) {
                r.ReadBytes(27);
                for (Record record; (record = ReadRecord(r)) != null;) file.Children.Add(record);
            }
            Assert.Equal(new[] { "FBXHeaderExtension", "GlobalSettings", "Objects", "Connections" }, file.Children.Select(c => c.Name));

            var ids = file.All().Where(c => c.Properties.Count == 3 && c.Properties[0] is long)
                .ToDictionary(c => (long)c.Properties[0], c => (string)c.Properties[1]);
            var parents = file.Children[3].Children.ToDictionary(
                c => ids[(long)c.Properties[1]], c => (long)c.Properties[2] == 0 ? "scene" : ids[(long)c.Properties[2]]);
            Assert.Equal("scene", parents["body\0\x01Model"]);
            Assert.Equal("body\0\x01Model", parents["hull\0\x01Model"]);
            Assert.Equal("scene", parents["driver\0\x01Model"]);
            Assert.Equal("hull\0\x01Model", parents["hull\0\x01Geometry"]);
            Assert.Equal("driver\0\x01Model", parents["driver\0\x01Geometry"]);
            Assert.Equal("hull\0\x01Model", parents["carpaint\0\x01Material"]);
            Assert.Equal("driver\0\x01Model", parents["glass\0\x01Material"]);
            Assert.DoesNotContain("car\0\x01Model", ids.Values);

            var all = file.All().ToList();
            Assert.Equal(new[] { 0, 1, -3 }, all.First(c => c.Name == "PolygonVertexIndex").Properties[0]);
            Assert.Equal(new[] { 0, 0.75, 1, 0.75, 0, 0 }, all.First(c => c.Name == "UV").Properties[0]);
            var body = all.First(c => c.Name == "Model" && (string)c.Properties[1] == "body\0\x01Model").All().Where(c => c.Name == "P").ToList();
            Assert.Equal(new object[] { 1.0, 2.0, 3.0 }, body[0].Properties.Skip(4));
            Assert.Equal(90.0, (double)body[1].Properties[6], 3);
        }

        [Fact]
        public void ProtectMarksMaterialsKeepsOriginalAndExportIsRefused() {
            var dir = Program.TempDir();
            var original = File.ReadAllBytes(WriteKn5(dir));

            Program.Run(dir, "mycar.kn5 --protect");

            var locked = File.ReadAllBytes(Path.Combine(dir, "mycar.kn5"));
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(dir, "mycar.orig.kn5")));
            var latin = Encoding.GetEncoding(28591);
            var marked = latin.GetString(original)
                .Replace("\x08\0\0\0carpaint", "\x0E\0\0\0carpaint\xE5\x8D\x8D\0\0\0")
                .Replace("\x05\0\0\0glass", "\x0B\0\0\0glass\xE5\x8D\x8D\0\0\0");
            Assert.Equal(marked, latin.GetString(locked));

            Assert.Contains("[ERROR] This file is protected.", Program.Run(dir, "mycar.kn5"));
            Assert.False(File.Exists(Path.Combine(dir, "fbx", "mycar.fbx")));
            Assert.Contains("[ERROR] This file is protected.", Program.Run(dir, "mycar.kn5 --protect"));
            Assert.Equal(locked, File.ReadAllBytes(Path.Combine(dir, "mycar.kn5")));
        }
    }
}
