using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NorleFen.Tests {
    public class AcdTests {
        static readonly byte[] Binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

        [Theory]
        [InlineData("")]
        [InlineData(" --dp")]
        public void PackStoresKnownKeyBytesAndUnpacksToSameFiles(string flag) {
            var car = Path.Combine(Program.TempDir(), "abarth500");
            var data = Path.Combine(car, "data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "car.ini"), "[HEADER]\nVERSION=1\n");
            File.WriteAllText(Path.Combine(data, "power.lut"), "0|0\n1000|120\n");
            File.WriteAllBytes(Path.Combine(data, "blob.bin"), Binary);

            Program.Run(car, "data" + flag);
            Assert.Equal(flag != "", Directory.Exists(data));

            var acd = File.ReadAllBytes(Path.Combine(car, "data.acd"));
            int pos = 0;
            while (Encoding.ASCII.GetString(acd, pos + 4, BitConverter.ToInt32(acd, pos)) != "car.ini") {
                pos += 4 + BitConverter.ToInt32(acd, pos);
                pos += 4 + 4 * BitConverter.ToInt32(acd, pos);
            }
            pos += 4 + BitConverter.ToInt32(acd, pos) + 4;
            var expected = new[] { 146, 117, 119, 117, 124, 114, 136, 138 }.SelectMany(b => new[] { (byte)b, (byte)0, (byte)0, (byte)0 });
            Assert.Equal(expected, acd.Skip(pos).Take(32));

            Program.Run(car, "data.acd");
            Assert.Equal("[HEADER]\nVERSION=1\n", File.ReadAllText(Path.Combine(data, "car.ini")));
            Assert.Equal("0|0\n1000|120\n", File.ReadAllText(Path.Combine(data, "power.lut")));
            Assert.Equal(Binary, File.ReadAllBytes(Path.Combine(data, "blob.bin")));
        }

        [Fact]
        public void UnpackSkipsHeaderAndDecodesWithTheCarsKey() {
            var car = Path.Combine(Program.TempDir(), "ks_mazda_miata");
            Directory.CreateDirectory(car);
            var key = "181-123-119-57-70-14-64-98";
            using (var writer = new BinaryWriter(File.Create(Path.Combine(car, "data.acd")))) {
                writer.Write(-1111);
                writer.Write(21);
                writer.Write(8);
                writer.Write(Encoding.ASCII.GetBytes("blob.bin"));
                writer.Write(Binary.Length);
                for (int i = 0; i < Binary.Length; i++) writer.Write((Binary[i] + key[i % key.Length]) % 256);
            }

            Program.Run(car, "data.acd");
            Assert.Equal(Binary, File.ReadAllBytes(Path.Combine(car, "data", "blob.bin")));
        }
    }
}
