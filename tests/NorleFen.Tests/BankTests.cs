using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NorleFen.Tests {
    public class BankTests {
        // Writes an FMOD bank: RIFF "FEV " with an "FMT " chunk and, unless mode is 0, a "SND " chunk
        // holding an FSB5 block of the samples (sample header bits besides the offset, name, data).
        static void WriteBank(string filename, uint mode, params Tuple<ulong, byte[], string, byte[]>[] samples) {
            var headers = new BinaryWriter(new MemoryStream());
            var names = new BinaryWriter(new MemoryStream());
            var strings = new MemoryStream();
            var data = new MemoryStream();
            foreach (var sample in samples) {
                headers.Write(sample.Item1 | (ulong)data.Length / 32 << 7);
                headers.Write(sample.Item2);
                names.Write(4 * samples.Length + (int)strings.Length);
                var name = Encoding.UTF8.GetBytes(sample.Item3 + "\0");
                strings.Write(name, 0, name.Length);
                data.Write(sample.Item4, 0, sample.Item4.Length);
                data.SetLength((data.Length + 31) / 32 * 32);
                data.Position = data.Length;
            }
            strings.WriteTo(names.BaseStream);

            using (var w = new BinaryWriter(File.Create(filename))) {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(0);
                w.Write(Encoding.ASCII.GetBytes("FEV FMT "));
                w.Write(4);
                w.Write(1);
                if (mode != 0) {
                    w.Write(Encoding.ASCII.GetBytes("SND "));
                    w.Write((int)(16 + 60 + headers.BaseStream.Length + names.BaseStream.Length + data.Length));
                    w.Write(new byte[16]);
                    w.Write(Encoding.ASCII.GetBytes("FSB5"));
                    foreach (var v in new[] { 1, samples.Length, headers.BaseStream.Length, names.BaseStream.Length, data.Length, mode }) w.Write((int)v);
                    w.Write(new byte[32]);
                    ((MemoryStream)headers.BaseStream).WriteTo(w.BaseStream);
                    ((MemoryStream)names.BaseStream).WriteTo(w.BaseStream);
                    data.WriteTo(w.BaseStream);
                }
            }
        }

        static ulong Codes(int rate, int channels, long length, bool chunks) {
            return (chunks ? 1UL : 0) | (ulong)rate << 1 | (ulong)channels << 5 | (ulong)length << 34;
        }

        static byte[] Chunk(int type, byte[] data, bool more) {
            return BitConverter.GetBytes((more ? 1 : 0) | data.Length << 1 | type << 25).Concat(data).ToArray();
        }

        static byte[] Bytes(int count) {
            return Enumerable.Range(0, count).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void Pcm16BankBecomesWavFiles() {
            var dir = Program.TempDir();
            // engine_on: rate code 48000 overridden by a rate chunk of 44100, mono, 100 frames; horn: 22050 stereo, 20 frames.
            WriteBank(Path.Combine(dir, "sfx.bank"), 2,
                Tuple.Create(Codes(9, 0, 100, true), Chunk(2, BitConverter.GetBytes(44100), false), "engine_on", Bytes(200)),
                Tuple.Create(Codes(5, 1, 20, false), new byte[0], "horn", Bytes(80)));

            Program.Run(dir, "sfx.bank");

            foreach (var wav in new[] { Tuple.Create("engine_on", 44100, 1, 200), Tuple.Create("horn", 22050, 2, 80) }) {
                var bytes = File.ReadAllBytes(Path.Combine(dir, "src", wav.Item1 + ".wav"));
                Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal(wav.Item3, BitConverter.ToInt16(bytes, 22));
                Assert.Equal(wav.Item2, BitConverter.ToInt32(bytes, 24));
                Assert.Equal(wav.Item4, BitConverter.ToInt32(bytes, 40));
                Assert.Equal(Bytes(wav.Item4), bytes.Skip(44));
            }
        }

        [Fact]
        public void OtherCodecBecomesOneSampleFsb() {
            var dir = Program.TempDir();
            var setup = Chunk(11, Bytes(6), false);
            WriteBank(Path.Combine(dir, "engine.bank"), 15,
                Tuple.Create(Codes(8, 0, 1000, true), setup, "skid", Bytes(40)),
                Tuple.Create(Codes(8, 1, 500, true), setup, "wind", Bytes(7)));

            Program.Run(dir, "engine.bank");

            var fsb = File.ReadAllBytes(Path.Combine(dir, "src", "wind.fsb"));
            var sizes = Enumerable.Range(0, 6).Select(i => BitConverter.ToInt32(fsb, 4 + 4 * i)).ToArray();
            Assert.Equal("FSB5", Encoding.ASCII.GetString(fsb, 0, 4));
            Assert.Equal(new[] { 1, 1, 8 + setup.Length, 4 + 5, 32, 15 }, sizes);
            Assert.Equal(fsb.Length, 60 + sizes[2] + sizes[3] + sizes[4]);
            Assert.Equal(Codes(8, 1, 500, true), BitConverter.ToUInt64(fsb, 60));
            Assert.Equal(setup, fsb.Skip(68).Take(setup.Length));
            Assert.Equal("wind\0", Encoding.UTF8.GetString(fsb, 60 + sizes[2] + 4, 5));
            Assert.Equal(Bytes(7), fsb.Skip(fsb.Length - 32).Take(7));
            Assert.True(File.Exists(Path.Combine(dir, "src", "skid.fsb")));
        }

        [Fact]
        public void BankWithoutSoundsWritesNothing() {
            var dir = Program.TempDir();
            WriteBank(Path.Combine(dir, "master.strings.bank"), 0);

            Assert.Contains("holds no sounds", Program.Run(dir, "master.strings.bank"));
            Assert.False(Directory.Exists(Path.Combine(dir, "src")));
        }
    }
}
