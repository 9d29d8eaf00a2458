using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorleFen.kn5.fbx {
    public class FbxWriter : BinaryWriter {

        public FbxWriter(string filename) : base(File.Create(filename)) {
        }

        static readonly byte[] FooterId = { 0xFA, 0xBC, 0xAB, 0x09, 0xD0, 0xC8, 0xD4, 0x66, 0xB1, 0x76, 0xFB, 0x83, 0x1C, 0xF7, 0x26, 0x7E };
        static readonly byte[] FooterMagic = { 0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E, 0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B };

        public void Export(model model) {
            Console.WriteLine("Writing {0}.fbx", model.name);
            Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\x1A\0"));
            Write(7400);

            Node("FBXHeaderExtension", new object[0], () => {
                Node("FBXHeaderVersion", 1003);
                Node("FBXVersion", 7400);
            });
            Node("GlobalSettings", new object[0], () => {
                Node("Version", 1000);
                Node("Properties70", new object[0], () => Node("P", "UpAxis", "int", "Integer", "", 1));
            });

            var connections = new List<long[]>();
            Node("Objects", new object[0], () => {
                for (int i = 0; i < model.materials.Count; i++) {
                    Node("Material", new object[] { 3000000L + i, model.materials[i].name + "\0\x01Material", "" }, () => {
                        Node("Version", 102);
                        Node("ShadingModel", "phong");
                    });
                }

                for (int i = 1; i < model.nodes.Count; i++) {
                    var node = model.nodes[i];
                    long id = 1000000L + i;
                    connections.Add(new[] { id, node.parentID <= 0 ? 0 : 1000000L + node.parentID });
                    bool mesh = node.nodeClass != nodeClass.Base;
                    WriteModel(node, id, mesh);
                    if (!mesh) continue;

                    WriteGeometry(node, 2000000L + i);
                    connections.Add(new[] { 2000000L + i, id });
                    if (node.materialID < model.materials.Count) connections.Add(new[] { 3000000L + node.materialID, id });
                }
            });

            Node("Connections", new object[0], () => {
                foreach (var c in connections) Node("C", "OO", c[0], c[1]);
            });
            Write(new byte[13]);

            Write(FooterId);
            Write(new byte[4]);
            Write(new byte[16 - BaseStream.Position % 16]);
            Write(7400);
            Write(new byte[120]);
            Write(FooterMagic);
        }

        void WriteModel(node node, long id, bool mesh) {
            var m = node.matrix;
            var scale = new double[3];
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++) {
                scale[i] = Math.Sqrt(m[i, 0] * m[i, 0] + m[i, 1] * m[i, 1] + m[i, 2] * m[i, 2]);
                for (int j = 0; j < 3; j++) r[i, j] = m[i, j] / scale[i];
            }
            const double deg = 180 / Math.PI;

            Node("Model", new object[] { id, node.name + "\0\x01Model", mesh ? "Mesh" : "Null" }, () => {
                Node("Version", 232);
                Node("Properties70", new object[0], () => {
                    Node("P", "Lcl Translation", "Lcl Translation", "", "A", (double)m[3, 0], (double)m[3, 1], (double)m[3, 2]);
                    Node("P", "Lcl Rotation", "Lcl Rotation", "", "A", Math.Atan2(r[1, 2], r[2, 2]) * deg, Math.Asin(-r[0, 2]) * deg, Math.Atan2(r[0, 1], r[0, 0]) * deg);
                    Node("P", "Lcl Scaling", "Lcl Scaling", "", "A", scale[0], scale[1], scale[2]);
                });
            });
        }

        void WriteGeometry(node node, long id) {
            var indices = new int[node.indices.Length];
            for (int i = 0; i < indices.Length; i++) {
                indices[i] = node.indices[i / 3, i % 3];
                if (i % 3 == 2) indices[i] = -indices[i] - 1;
            }

            Node("Geometry", new object[] { id, node.name + "\0\x01Geometry", "Mesh" }, () => {
                Node("Vertices", node.vertices.SelectMany(v => v.position.Select(x => (double)x)).ToArray());
                Node("PolygonVertexIndex", indices);
                LayerElement("LayerElementNormal", "ByVertice", "Direct", "Normals", node.vertices.SelectMany(v => v.normal.Select(x => (double)x)).ToArray());
                LayerElement("LayerElementUV", "ByVertice", "Direct", "UV", node.vertices.SelectMany(v => new[] { (double)v.uv[0], 1 - (double)v.uv[1] }).ToArray());
                LayerElement("LayerElementMaterial", "AllSame", "IndexToDirect", "Materials", new[] { 0 });
                Node("Layer", new object[] { 0 }, () => {
                    Node("Version", 100);
                    foreach (var type in new[] { "LayerElementNormal", "LayerElementUV", "LayerElementMaterial" }) {
                        Node("LayerElement", new object[0], () => {
                            Node("Type", type);
                            Node("TypedIndex", 0);
                        });
                    }
                });
            });
        }

        void LayerElement(string name, string mapping, string reference, string dataName, object data) {
            Node(name, new object[] { 0 }, () => {
                Node("Version", 101);
                Node("Name", "");
                Node("MappingInformationType", mapping);
                Node("ReferenceInformationType", reference);
                Node(dataName, data);
            });
        }

        void Node(string name, params object[] properties) {
            Node(name, properties, null);
        }

        void Node(string name, object[] properties, Action children) {
            long start = BaseStream.Position;
            Write(0);
            Write(properties.Length);
            Write(0);
            Write((byte)name.Length);
            Write(Encoding.ASCII.GetBytes(name));
            long propertiesStart = BaseStream.Position;
            foreach (var property in properties) WriteProperty(property);
            long end = BaseStream.Position;

            if (children != null) children();
            if (children != null || properties.Length == 0) Write(new byte[13]);

            long recordEnd = BaseStream.Position;
            BaseStream.Position = start;
            Write((uint)recordEnd);
            BaseStream.Position += 4;
            Write((uint)(end - propertiesStart));
            BaseStream.Position = recordEnd;
        }

        void WriteProperty(object property) {
            if (property is int) {
                Write((byte)'I');
                Write((int)property);
            } else if (property is long) {
                Write((byte)'L');
                Write((long)property);
            } else if (property is double) {
                Write((byte)'D');
                Write((double)property);
            } else if (property is string) {
                var bytes = Encoding.UTF8.GetBytes((string)property);
                Write((byte)'S');
                Write(bytes.Length);
                Write(bytes);
            } else if (property is int[]) {
                var values = (int[])property;
                WriteArrayHeader('i', values.Length, 4);
                foreach (var v in values) Write(v);
            } else {
                var values = (double[])property;
                WriteArrayHeader('d', values.Length, 8);
                foreach (var v in values) Write(v);
            }
        }

        void WriteArrayHeader(char type, int count, int size) {
            Write((byte)type);
            Write(count);
            Write(0);
            Write(count * size);
        }
    }
}
