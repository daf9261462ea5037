// Stand-in for the maker's audAssetBuilderCommon library: only the members src/Program.cs calls.
using System;
using System.IO;
using System.Xml.Serialization;
using Wavelib;

namespace audAssetBuilderCommon
{
    public class BuiltAsset
    {
        // Null when the properties file has no MarkSilence element.
        public string MarkSilence;
        public int HeadRoom;
    }

    public class WaveProperties
    {
        public BuiltAsset BuiltAsset = new BuiltAsset();
    }

    public abstract class WaveBuildBase
    {
        private readonly string[] m_Args;

        public bwWaveFile WaveFile { get; private set; }
        public WaveProperties WaveProperties { get; private set; }
        public bool UseDither { get; private set; }

        protected WaveBuildBase(string[] args)
        {
            if (args.Length < 3)
            {
                throw new ApplicationException("Usage: audPeakNormalise <input.wav> <output.wav> <properties.xml> [-dither]");
            }
            m_Args = args;
            UseDither = Array.IndexOf(args, "-dither", 3) >= 0;
        }

        public abstract void Run();

        // Loads the wave and its properties, runs the step, then saves both.
        public void Execute()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(WaveProperties));
            WaveFile = new bwWaveFile(m_Args[0]);
            using (FileStream stream = File.OpenRead(m_Args[2]))
            {
                WaveProperties = (WaveProperties)serializer.Deserialize(stream);
            }
            Run();
            WaveFile.Save(m_Args[1]);
            using (FileStream stream = File.Create(m_Args[2]))
            {
                serializer.Serialize(stream, WaveProperties);
            }
        }
    }
}
