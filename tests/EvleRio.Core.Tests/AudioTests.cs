/*
 * Tests the core audio path: the recorder's pre-roll, conversion of each sample width to mono,
 * resampling to 16 kHz checked by length, pitch and level, and a hand-built WAV file read end to
 * end.
 */
using System.Buffers.Binary;

namespace EvleRio.Core.Tests;

public class AudioTests
{
    [Fact]
    public void A_take_starts_with_the_last_samples_before_the_key_went_down()
    {
        // With a pre-roll of 3, the first two feeds trim to [3,4,5]; after Begin nothing is
        // trimmed, and End clears, so the lone 9 fed later is the whole second take.
        var recorder = new Recorder(3);
        recorder.Feed([1, 2, 3, 4]);
        recorder.Feed([5]);
        recorder.Begin();
        recorder.Feed([6, 7]);
        recorder.Feed([8]);
        Assert.Equal([3f, 4, 5, 6, 7, 8], recorder.End());
        recorder.Feed([9]);
        recorder.Begin();
        Assert.Equal([9f], recorder.End());
    }

    [Fact]
    public void Each_sample_format_becomes_mono_in_range()
    {
        var pcm16 = new byte[4];
        BinaryPrimitives.WriteInt16LittleEndian(pcm16, 16384);
        BinaryPrimitives.WriteInt16LittleEndian(pcm16.AsSpan(2), -32768);
        // 16384/32768 is 0.5 and -32768/32768 is -1; the two channels average to -0.25.
        Assert.Equal([-0.25f], Audio.ToMono(pcm16, 2, 16, false));

        // Top bytes 0x40 and 0xC0 give plus and minus 0x400000, half of 8388608, so 0.5 and -0.5.
        byte[] pcm24 = [0x00, 0x00, 0x40, 0x00, 0x00, 0xC0];
        Assert.Equal([0.5f, -0.5f], Audio.ToMono(pcm24, 1, 24, false));

        var pcm32 = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(pcm32, int.MinValue);
        Assert.Equal([-1f], Audio.ToMono(pcm32, 1, 32, false));

        var floats = new byte[12];
        BinaryPrimitives.WriteSingleLittleEndian(floats, 0.5f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(4), 0.1f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(8), 0.3f);
        Assert.Equal([0.3f], Audio.ToMono(floats, 3, 32, true));
    }

    /// <summary>
    /// An amplitude of 0.5 gives an RMS near 0.354, hence the level range checked below.
    /// </summary>
    static float[] Tone(double hz, int rate, double seconds) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    /// <summary>
    /// Counts rising zero crossings, one per cycle, so one second of 440 Hz gives about 440.
    /// </summary>
    static int Crossings(float[] s) => s.Zip(s.Skip(1)).Count(p => p.First < 0 && p.Second >= 0);

    [Fact]
    public void Resampling_to_16k_keeps_the_length_in_time_and_the_pitch()
    {
        foreach (var rate in new[] { 48_000, 44_100, 8_000 })
        {
            var resampled = Audio.To16k(Tone(440, rate, 1), rate);
            Assert.InRange(resampled.Length, 15_999, 16_000);
            Assert.InRange(Crossings(resampled), 438, 441);
            Assert.InRange(Audio.Level(resampled), 0.33f, 0.37f);
        }
        var same = Tone(440, 16_000, 0.1);
        Assert.Same(same, Audio.To16k(same, 16_000));
        Assert.Equal(0f, Audio.Level([]));
    }

    [Fact]
    public void A_wav_file_reads_as_16k_mono()
    {
        using var dir = new TempDir();
        var tone = Tone(440, 48_000, 0.5);
        var data = new byte[tone.Length * 2 * 2];
        for (var i = 0; i < tone.Length; i++)
            for (var c = 0; c < 2; c++)
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan((i * 2 + c) * 2), (short)(tone[i] * 32767));
        using (var w = new BinaryWriter(File.Create(dir.File("clip.wav"))))
        {
            w.Write("RIFF"u8); w.Write(4 + 8 + 16 + 8 + 3 + 1 + 8 + data.Length); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(48_000);
            w.Write(48_000 * 4); w.Write((short)4); w.Write((short)16);
            // An odd-sized chunk followed by one pad byte checks that the reader skips unknown
            // chunks and rounds their length up to even.
            w.Write("LIST"u8); w.Write(3); w.Write("abc\0"u8);
            w.Write("data"u8); w.Write(data.Length); w.Write(data);
        }
        var samples = Wav.Read(dir.File("clip.wav"));
        // Half a second at 48 kHz is 24,000 frames, a third of that at 16 kHz; 440 Hz over it
        // gives about 220 crossings.
        Assert.Equal(8_000, samples.Length);
        Assert.InRange(Crossings(samples), 218, 221);

        File.WriteAllText(dir.File("not.wav"), "hello there, this is text");
        Assert.Throws<InvalidDataException>(() => Wav.Read(dir.File("not.wav")));
    }
}
