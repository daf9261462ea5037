/*
 * Finds the absolute peak of the wave's 16-bit PCM data and can also record runs of quiet samples.
 * It then scales every sample so that the peak lands at a fixed level below full scale. The gain
 * it applies is stored on the built asset as headroom, and each long enough quiet run becomes a
 * marker. Main builds the task from the command-line arguments and calls Execute; any exception is
 * printed and the exit code is set to -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using rage;
using audAssetBuilderCommon;
using System.Xml.Serialization;
using rage.ToolLib;
using Wavelib;

namespace audPeakNormalise
{
    public class PeakNormalise : WaveBuildBase
    {
        /// <summary>
        /// The target peak in sample units is floor(32767 * 10^(-2/20)), which is 26027.
        /// </summary>
        const double DESIRED_PEAK_LEVEL = -2.0; // in dB

        public PeakNormalise(string[] args) : base(args)
        {

        }

        private struct SilentRegion
        {
            public int startPos;
            public int endPos;
        };

        public override void Run()
        {
            int numSamples = WaveFile.Data.RawData.Length;
            if (numSamples <= 0)
            {
                throw new ApplicationException("Length is less than or equal to 0. What's going on here?");
            }

            string silenceParams = WaveProperties.BuiltAsset.MarkSilence;
            // A null MarkSilence turns silence detection off. An empty string turns it on with the
            // default threshold and duration, because only the parsing below is skipped.
            bool markSilence = silenceParams != null;

            float silenceVolumeThreshold = -64;
            float silenceMinDuration = 0.150f;
            if (string.IsNullOrEmpty(silenceParams) == false)
            {
                Dictionary<string, string> paramDictionary = Utility.ParseKeyValueString(silenceParams);
                if (paramDictionary.ContainsKey("VOLUME"))
                {
                    silenceVolumeThreshold = float.Parse(paramDictionary["VOLUME"]);
                }
                if (paramDictionary.ContainsKey("DURATION"))
                {
                    silenceMinDuration = float.Parse(paramDictionary["DURATION"]);
                }
                Console.WriteLine("Params: \"{0}\", using volume threshold: {1} and min duration: {2}", silenceParams, silenceVolumeThreshold, silenceMinDuration);
            }

            int peakLevel = 0;
            int silenceStartPos = -1;
            // Converts the dB threshold into a sample magnitude; the default of -64 dB gives 32767
            // * 10^-3.2, which truncates to 20.
            int silenceSampleThreshold = (int)(Int16.MaxValue * Math.Pow(10, silenceVolumeThreshold / 20));
            // The minimum run length is in samples; for example, 0.150 s at 44100 Hz is 6615.
            int silenceMinDurationSamples = (int)(WaveFile.Format.SampleRate * silenceMinDuration);
            List<SilentRegion> silentRegions = new List<SilentRegion>();
            // Steps through the data 2 bytes at a time, so i/2 is the index of the 16-bit value.
            for (int i = 0; i < numSamples; i += 2)
            {
                int thisPeakLevel = BitConverter.ToInt16(WaveFile.Data.RawData, i);
                // The value is widened to int before Math.Abs, so -32768 gives 32768 without
                // overflow.
                int absPeakLevel = Math.Abs(thisPeakLevel);
                peakLevel = Math.Max(peakLevel, absPeakLevel);
                if (markSilence)
                {
                    int curSample = i / 2;
                    if (absPeakLevel <= silenceSampleThreshold)
                    {
                        if (silenceStartPos == -1)
                        {
                            silenceStartPos = curSample;
                        }
                    }
                    else
                    {
                        // A quiet run is only closed and checked when a louder sample follows it.
                        // A run that is still open at the end of the data is not added.
                        if (silenceStartPos != -1)
                        {
                            // The run must be strictly longer than the minimum to count as
                            // silence.
                            if (curSample - silenceStartPos > silenceMinDurationSamples)
                            {
                                Console.WriteLine("Silent region from {0} to {1} - length {2} (threshold length {3}", silenceStartPos, curSample, curSample - silenceStartPos, silenceMinDurationSamples);
                                silentRegions.Add(new SilentRegion() { startPos = silenceStartPos, endPos = curSample });
                            }
                            silenceStartPos = -1;
                        }
                    }
                }
            }

            // Calculate level required to bring peakLevel up to the desired level
            double peakLevelUpperTolerance = Math.Floor(Int16.MaxValue * Math.Pow(10, DESIRED_PEAK_LEVEL / 20));
            // If every sample is zero, the scalar stays 1, so no samples are rewritten and the
            // headroom is 0. A peak of 13000 gives about 2.002, a gain; a peak of 32767 gives
            // about 0.794, a cut.
            double scalar = peakLevel > 0 ? peakLevelUpperTolerance / peakLevel : 1;
            if (scalar != 1)
            {
                for (int i = 0; i < numSamples; i+=2)
                {
                    Int16 sampleValue = BitConverter.ToInt16(WaveFile.Data.RawData, i);
                    double sampleValueScaled = sampleValue * scalar;

                    // UseDither chooses between dithered and plain rounding before the value is
                    // cast back to 16 bits.
                    sampleValueScaled = UseDither ? Utility.DitherAndRoundSample16Bit(sampleValueScaled) : Utility.RoundSample16Bit(sampleValueScaled);
                    Int16 sampleValueRounded = (Int16)(sampleValueScaled);
                    byte[] newPcmValue = BitConverter.GetBytes(sampleValueRounded);
                    // The bytes are written back in place, in the same byte order BitConverter
                    // used to read them.
                    WaveFile.Data.RawData[i] = newPcmValue[0];
                    WaveFile.Data.RawData[i + 1] = newPcmValue[1];
                }
            }

            // Calculate headroom in hundredths of a dB
            int headroom = (int)Math.Floor(Math.Log10(scalar) * 20 * 100);
            // Headroom is floor(2000 * log10(scalar)). A peak of 13000 gives 20*log10(2.0021),
            // about 6.03 dB, which is stored as 602.
            WaveProperties.BuiltAsset.HeadRoom = headroom;


            if (markSilence)
            {
                foreach (var region in silentRegions)
                {
                    // The marker name holds the run length in seconds and its position is the
                    // start sample. For example, 6615 samples at 44100 Hz gives "SILENCE:0.15".
                    WaveFile.Markers.Add(new bwMarker(String.Format("SILENCE:{0}",(((float)(region.endPos - region.startPos) / WaveFile.Format.SampleRate))), (UInt32)region.startPos));
                }
            }
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                PeakNormalise task = new PeakNormalise(args);
                task.Execute();
            }
            catch (Exception e)
            {
                // The full exception text goes to standard error, and exit code -1 signals failure
                // to the caller.
                Console.Error.WriteLine(e.ToString());
                Environment.ExitCode = -1;
            }
        }
    }
}
