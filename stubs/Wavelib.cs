// Stand-in for the maker's Wavelib: reads the fmt and data chunks of a RIFF/WAVE file and writes
// them back, with markers as cue points labelled in a LIST/adtl chunk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wavelib
{
    public class bwMarker
    {
        public string Name;
        public UInt32 Position;

        public bwMarker(string name, UInt32 position)
        {
            Name = name;
            Position = position;
        }
    }

    public class bwFormatChunk
    {
        public byte[] RawData;

        public int SampleRate => BitConverter.ToInt32(RawData, 4);
    }

    public class bwDataChunk
    {
        public byte[] RawData;
    }

    public class bwWaveFile
    {
        public bwFormatChunk Format;
        public bwDataChunk Data;
        public List<bwMarker> Markers = new List<bwMarker>();

        public bwWaveFile(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (ReadId(reader) != "RIFF" || reader.ReadInt32() < 4 || ReadId(reader) != "WAVE")
                {
                    throw new InvalidDataException(path + " is not a RIFF/WAVE file");
                }
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = ReadId(reader);
                    byte[] body = reader.ReadBytes(reader.ReadInt32());
                    // Chunks are padded to an even length.
                    reader.BaseStream.Seek(body.Length % 2, SeekOrigin.Current);
                    if (id == "fmt ")
                    {
                        Format = new bwFormatChunk() { RawData = body };
                    }
                    else if (id == "data")
                    {
                        Data = new bwDataChunk() { RawData = body };
                    }
                }
            }
            if (Format == null || Data == null)
            {
                throw new InvalidDataException(path + " has no fmt or data chunk");
            }
        }

        public void Save(string path)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write("WAVE"u8);
            WriteChunk(writer, "fmt ", Format.RawData);
            WriteChunk(writer, "data", Data.RawData);
            if (Markers.Count > 0)
            {
                MemoryStream cue = new MemoryStream();
                BinaryWriter cueWriter = new BinaryWriter(cue);
                MemoryStream list = new MemoryStream();
                BinaryWriter listWriter = new BinaryWriter(list);
                cueWriter.Write(Markers.Count);
                listWriter.Write("adtl"u8);
                for (int i = 0; i < Markers.Count; i++)
                {
                    // Cue point: id, position, chunk "data", chunk start, block start, sample offset.
                    cueWriter.Write(i + 1);
                    cueWriter.Write(Markers[i].Position);
                    cueWriter.Write("data"u8);
                    cueWriter.Write(0L);
                    cueWriter.Write(Markers[i].Position);
                    WriteChunk(listWriter, "labl", BitConverter.GetBytes(i + 1).Concat(Encoding.ASCII.GetBytes(Markers[i].Name + "\0")).ToArray());
                }
                WriteChunk(writer, "cue ", cue.ToArray());
                WriteChunk(writer, "LIST", list.ToArray());
            }
            using (BinaryWriter file = new BinaryWriter(File.Create(path)))
            {
                WriteChunk(file, "RIFF", body.ToArray());
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static void WriteChunk(BinaryWriter writer, string id, byte[] body)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write(body.Length);
            writer.Write(body);
            if (body.Length % 2 == 1)
            {
                writer.Write((byte)0);
            }
        }
    }
}
