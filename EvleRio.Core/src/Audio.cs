using System.Buffers.Binary;

namespace EvleRio.Core;

/// <summary>Turns captured audio into what the speech engine takes: 16 kHz mono floats.</summary>
public static class Audio
{
    public const int Rate = 16_000;

    /// <summary>Mono samples in -1..1, channels averaged, from 16, 24 or 32-bit PCM or 32-bit float.</summary>
    public static float[] ToMono(ReadOnlySpan<byte> data, int channels, int bitsPerSample, bool isFloat)
    {
        var width = bitsPerSample / 8;
        var mono = new float[data.Length / (width * channels)];
        for (var i = 0; i < mono.Length; i++)
        {
            var sum = 0.0;
            for (var c = 0; c < channels; c++)
            {
                var s = data.Slice((i * channels + c) * width, width);
                sum += isFloat ? BinaryPrimitives.ReadSingleLittleEndian(s) : width switch
                {
                    2 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768.0,
                    // The top byte carries the sign, so it is read signed and the low two unsigned.
                    3 => ((sbyte)s[2] << 16 | s[1] << 8 | s[0]) / 8388608.0,
                    _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648.0,
                };
            }
            mono[i] = (float)(sum / channels);
        }
        return mono;
    }

    /// <summary>
    /// The same sound at 16 kHz. Going down, each output sample averages the input it spans, which
    /// keeps high notes from folding back into the speech band; going up, it interpolates.
    /// </summary>
    public static float[] To16k(float[] mono, int sampleRate)
    {
        if (sampleRate == Rate) return mono;
        var step = sampleRate / (double)Rate;
        var output = new float[(int)(mono.Length / step)];
        for (var i = 0; i < output.Length; i++)
        {
            var from = i * step;
            if (step > 1)
            {
                var end = Math.Min(mono.Length, (int)(from + step));
                var sum = 0f;
                for (var j = (int)from; j < end; j++) sum += mono[j];
                output[i] = sum / Math.Max(1, end - (int)from);
            }
            else
            {
                var j = (int)from;
                var next = Math.Min(j + 1, mono.Length - 1);
                output[i] = (float)(mono[j] + (mono[next] - mono[j]) * (from - j));
            }
        }
        return output;
    }

    /// <summary>The RMS level; ordinary speech is near 0.05.</summary>
    public static float Level(float[] samples) =>
        samples.Length == 0 ? 0 : (float)Math.Sqrt(samples.Sum(s => (double)s * s) / samples.Length);
}

/// <summary>Reads a RIFF WAV file as 16 kHz mono, in place of the microphone.</summary>
public static class Wav
{
    public static float[] Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || BitConverter.ToUInt32(bytes, 0) != 0x46464952 || BitConverter.ToUInt32(bytes, 8) != 0x45564157)
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a WAV file");
        int channels = 0, rate = 0, bits = 0;
        var isFloat = false;
        // Chunks follow the 12-byte header, each padded to an even length.
        for (var at = 12; at + 8 <= bytes.Length; )
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(bytes, at + 4), (uint)(bytes.Length - at - 8));
            var body = bytes.AsSpan(at + 8, size);
            if (id == "fmt ")
            {
                // 3 is IEEE float; 0xFFFE (extensible) names the format in its sub-format instead.
                var format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                if (format == 0xFFFE) format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
                isFloat = format == 3;
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
            }
            else if (id == "data" && channels > 0)
                return Audio.To16k(Audio.ToMono(body, channels, bits, isFloat), rate);
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException($"{Path.GetFileName(path)} has no audio");
    }
}
