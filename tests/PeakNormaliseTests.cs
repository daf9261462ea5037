/*
 * Each test writes a 16-bit mono wave and a properties file into a fresh temporary folder, runs
 * PeakNormalise.Execute on them, then checks the saved wave's bytes and the rewritten properties
 * text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using audPeakNormalise;
using Xunit;

public class PeakNormaliseTests
{
    // Runs the step on a wave of the samples; returns the saved wave and properties.
    static (byte[] Wave, string Properties) Normalise(short[] samples, string builtAsset, params string[] options)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string[] paths = { Path.Combine(dir, "in.wav"), Path.Combine(dir, "out.wav"), Path.Combine(dir, "p.xml") };
        BinaryWriter writer = new BinaryWriter(File.Create(paths[0]));
        writer.Write("RIFF"u8);
        // 36 counts the WAVE tag (4), the whole fmt chunk (8 + 16) and the data chunk header (8).
        writer.Write(36 + samples.Length * 2);
        // fmt: PCM, one channel, 1000 Hz, 2000 bytes a second, two-byte blocks of 16 bits.
        writer.Write("WAVEfmt "u8);
        writer.Write(Convert.FromHexString("1000000001000100E8030000D007000002001000"));
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        writer.Write(samples.SelectMany(BitConverter.GetBytes).ToArray());
        writer.Dispose();
        File.WriteAllText(paths[2], "<WaveProperties><BuiltAsset>" + builtAsset + "</BuiltAsset></WaveProperties>");
        // The options follow the three paths, so -dither lands at index 3 or later, where
        // WaveBuildBase looks for it; Execute rewrites p.xml in place.
        new PeakNormalise(paths.Concat(options).ToArray()).Execute();
        return (File.ReadAllBytes(paths[1]), File.ReadAllText(paths[2]));
    }

    /// <summary>
    /// 44 is the 12-byte RIFF header, plus the 24-byte fmt chunk, plus the 8-byte data header, as
    /// Save writes them.
    /// </summary>
    static short Sample(byte[] wave, int index) => BitConverter.ToInt16(wave, 44 + index * 2);

    [Fact]
    public void ScalesPeakToMinus2dBFSAndRecordsHeadRoom()
    {
        // The zeros give dither room to show: each has a one in four chance to move a step.
        short[] samples = new short[] { -13014, 1000 }.Concat(new short[100]).ToArray();
        short[] expected = { -26027, 2000, 0 };
        var result = Normalise(samples, "");
        Assert.Equal(expected, Enumerable.Range(0, 3).Select(i => Sample(result.Wave, i)));
        Assert.Contains("<HeadRoom>602</HeadRoom>", result.Properties);

        var dithered = Normalise(samples, "", "-dither");
        Assert.All(Enumerable.Range(0, 3), i => Assert.InRange(Sample(dithered.Wave, i), expected[i] - 1, expected[i] + 1));
        // The chance that all 100 zeros stay put is (3/4)^100, about 3 in 10^13.
        Assert.Contains(Enumerable.Range(2, 100), i => Sample(dithered.Wave, i) != 0);
    }

    /// <summary>
    /// The 10 leading loud samples put the first run at 10, and 10+200+10+50+10 puts the third run
    /// at 280; at 1000 Hz, 200 and 120 samples last 0.2 and 0.12 s, and the 50-zero run is expected
    /// to stay unmarked.
    /// </summary>
    [Theory]
    [InlineData("<MarkSilence>VOLUME=-40,DURATION=0.1</MarkSilence>", "10 SILENCE:0.2|280 SILENCE:0.12")]
    [InlineData("<MarkSilence />", "10 SILENCE:0.2")]
    [InlineData("", "")]
    public void MarksQuietRunsLongerThanTheMinimum(string builtAsset, string expected)
    {
        // Loud, 200 zeros, loud, 50 zeros, loud, 120 samples at -40 dBFS less a little, loud.
        short[] loud = Enumerable.Repeat((short)10000, 10).ToArray();
        short[] samples = loud.Concat(new short[200]).Concat(loud).Concat(new short[50]).Concat(loud)
            .Concat(Enumerable.Repeat((short)300, 120)).Concat(loud).ToArray();
        byte[] wave = Normalise(samples, builtAsset).Wave;

        // Latin1 maps each byte to one char, so string indexes equal byte offsets.
        string text = Encoding.Latin1.GetString(wave);
        int cue = text.IndexOf("cue ");
        // Past the cue id, size and count (12 bytes), each cue point takes 24 bytes with its
        // position 4 bytes in, hence cue + 16 + i * 24.
        var labels = Regex.Matches(text, "SILENCE:[^\0]*").Select((label, i) => BitConverter.ToInt32(wave, cue + 16 + i * 24) + " " + label.Value);
        Assert.Equal(expected, string.Join("|", labels));
    }

    [Fact]
    public void RefusesEmptyData()
    {
        // A wave with an empty data chunk is expected to make the step throw.
        Assert.Throws<ApplicationException>(() => Normalise(new short[0], ""));
    }
}
