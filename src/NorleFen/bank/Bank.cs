using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorleFen.bank {
    public class Bank {
        string name;
        byte[] header;
        uint mode;
        List<sample> samples = new List<sample>();

        class sample {
            public string name;
            public int rate;
            public int channels;
            public long length;
            public byte[] header;
            public byte[] data;
        }

        static readonly int[] Rates = { 0, 8000, 11000, 11025, 16000, 22050, 24000, 32000, 44100, 48000 };
        static readonly int[] Channels = { 1, 2, 6, 8 };

        public static Bank FromFile(string filename) {
            Console.WriteLine("Analyzing {0}", filename);
            var bank = new Bank { name = Path.GetFileName(filename) };
            var bytes = File.ReadAllBytes(filename);
            for (int pos = 12; pos + 8 <= bytes.Length; pos += 8 + BitConverter.ToInt32(bytes, pos + 4)) {
                if (Encoding.ASCII.GetString(bytes, pos, 4) != "SND ") continue;
                int start = pos + 8;
                while (Encoding.ASCII.GetString(bytes, start, 4) != "FSB5") start++;
                bank.ReadFsb(new BinaryReader(new MemoryStream(bytes, start, bytes.Length - start)));
                break;
            }
            return bank;
        }

        void ReadFsb(BinaryReader stream) {
            stream.ReadBytes(4);
            int version = stream.ReadInt32();
            int count = stream.ReadInt32();
            int headersSize = stream.ReadInt32();
            int namesSize = stream.ReadInt32();
            int dataSize = stream.ReadInt32();
            mode = stream.ReadUInt32();
            int headerSize = version == 0 ? 64 : 60;
            stream.BaseStream.Position = 0;
            header = stream.ReadBytes(headerSize);

            var offsets = new List<long>();
            for (int i = 0; i < count; i++) {
                long start = stream.BaseStream.Position;
                ulong bits = stream.ReadUInt64();
                var sample = new sample {
                    name = i.ToString(),
                    rate = Rates[(int)(bits >> 1) & 0xF],
                    channels = Channels[(int)(bits >> 5) & 0x3],
                    length = (long)(bits >> 34)
                };
                offsets.Add((long)((bits >> 7) & 0x7FFFFFF) * 32);
                bool more = (bits & 1) != 0;
                while (more) {
                    uint chunk = stream.ReadUInt32();
                    more = (chunk & 1) != 0;
                    int size = (int)(chunk >> 1) & 0xFFFFFF;
                    var data = stream.ReadBytes(size);
                    if (chunk >> 25 == 1) sample.channels = data[0];
                    if (chunk >> 25 == 2) sample.rate = BitConverter.ToInt32(data, 0);
                }
                long end = stream.BaseStream.Position;
                stream.BaseStream.Position = start;
                sample.header = stream.ReadBytes((int)(end - start));
                samples.Add(sample);
            }

            long names = headerSize + headersSize;
            long dataStart = names + namesSize;
            offsets.Add(dataSize);
            for (int i = 0; i < count; i++) {
                if (namesSize > 0) {
                    stream.BaseStream.Position = names + 4 * i;
                    stream.BaseStream.Position = names + stream.ReadUInt32();
                    var name = new List<byte>();
                    for (byte b; (b = stream.ReadByte()) != 0;) name.Add(b);
                    samples[i].name = Encoding.UTF8.GetString(name.ToArray());
                }
                stream.BaseStream.Position = dataStart + offsets[i];
                samples[i].data = stream.ReadBytes((int)(offsets[i + 1] - offsets[i]));
            }
        }

        public void ExportDirectory(string directory, bool overwrite) {
            if (header == null) {
                Console.WriteLine("{0} holds no sounds.", name);
                return;
            }
            Directory.CreateDirectory(directory);
            var ext = mode == 2 ? ".wav" : mode == 11 ? ".mp3" : ".fsb";
            foreach (var sample in samples) {
                var target = Path.Combine(directory, Path.GetFileName(sample.name) + ext);
                if (!overwrite && File.Exists(target)) continue;
                Console.WriteLine("Exporting {0}", sample.name + ext);
                using (var writer = new BinaryWriter(File.Create(target))) {
                    if (mode == 2) WriteWav(writer, sample);
                    else if (mode == 11) writer.Write(sample.data);
                    else WriteFsb(writer, sample);
                }
            }
        }

        static void WriteWav(BinaryWriter writer, sample sample) {
            int size = (int)Math.Min(sample.data.Length, sample.length * sample.channels * 2);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + size);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)sample.channels);
            writer.Write(sample.rate);
            writer.Write(sample.rate * sample.channels * 2);
            writer.Write((short)(sample.channels * 2));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(size);
            writer.Write(sample.data, 0, size);
        }

        void WriteFsb(BinaryWriter writer, sample sample) {
            var name = Encoding.UTF8.GetBytes(sample.name);
            writer.Write(header);
            writer.Seek(8, SeekOrigin.Begin);
            writer.Write(1);
            writer.Write(sample.header.Length);
            writer.Write(4 + name.Length + 1);
            writer.Write(sample.data.Length);
            writer.Seek(0, SeekOrigin.End);
            writer.Write(BitConverter.ToUInt64(sample.header, 0) & ~(0x7FFFFFFUL << 7));
            writer.Write(sample.header, 8, sample.header.Length - 8);
            writer.Write(4);
            writer.Write(name);
            writer.Write((byte)0);
            writer.Write(sample.data);
        }
    }
}
