/*
 * Decodes an in-memory RIFF/WAVE file into a Unity AudioClip. LoadClip walks the chunks, taking
 * the sample format from the fmt chunk and the raw bytes from the data chunk. DecodeSamples then
 * turns those bytes into interleaved floats of roughly -1 to 1, which fill the clip. An unreadable
 * header or an unsupported format yields null rather than a clip.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace TemporalEchoes;

internal static class WavAudio
{
    private const short WavFormatPcm = 1;
    private const short WavFormatIeeeFloat = 3;
    /// <summary>
    /// Extensible headers carry the real format code inside their sub-format GUID.
    /// </summary>
    private const short WavFormatExtensible = unchecked((short)0xFFFE);

    public static AudioClip? LoadClip(byte[] bytes, string name)
    {
        using var stream = new MemoryStream(bytes);
        using var reader = new BinaryReader(stream);

        if (ReadFourCc(reader) != "RIFF")
        {
            return null;
        }

        // The RIFF size is skipped; the loop is bounded by the stream length instead.
        _ = reader.ReadInt32();
        if (ReadFourCc(reader) != "WAVE")
        {
            return null;
        }

        short audioFormat = 0;
        short channels = 0;
        int sampleRate = 0;
        short bitsPerSample = 0;
        byte[]? dataBytes = null;

        // A chunk header needs 8 bytes: a four-character id followed by a little-endian size.
        while (stream.Position + 8 <= stream.Length)
        {
            string chunkId = ReadFourCc(reader);
            // Sizes are unsigned 32-bit; an all-ones data size, left by streaming writers, runs to
            // the end of the file.
            long chunkSize = reader.ReadUInt32();
            long chunkDataStart = stream.Position;
            long chunkEnd = chunkDataStart + chunkSize;

            if (chunkId == "fmt ")
            {
                audioFormat = reader.ReadInt16();
                channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                // Byte rate and block align are read past and not used.
                _ = reader.ReadInt32();
                _ = reader.ReadInt16();
                bitsPerSample = reader.ReadInt16();

                // In the extensible layout, the first two bytes of the sub-format GUID replace the
                // format code, so 1 still means PCM and 3 means float. The valid bits sit at the top
                // of each sample container, so samples are read by the container size.
                if (audioFormat == WavFormatExtensible && chunkSize >= 40)
                {
                    _ = reader.ReadInt16();
                    _ = reader.ReadInt16();
                    _ = reader.ReadInt32();
                    byte[] subFormat = reader.ReadBytes(16);
                    if (subFormat.Length == 16)
                    {
                        audioFormat = BitConverter.ToInt16(subFormat, 0);
                    }
                }
            }
            else if (chunkId == "data")
            {
                // A later data chunk replaces an earlier one, and a truncated file yields fewer
                // bytes.
                dataBytes = reader.ReadBytes((int)Math.Min(chunkSize, stream.Length - stream.Position));
            }

            // Chunks are padded to even lengths, so a 17-byte chunk is followed by one pad byte
            // and the next header starts 18 bytes after its data. Clamping to the length ends the
            // loop on a short file.
            stream.Position = Math.Min(chunkEnd + (chunkSize % 2), stream.Length);
        }

        if (dataBytes == null || channels <= 0 || sampleRate <= 0)
        {
            return null;
        }

        float[]? samples = DecodeSamples(dataBytes, audioFormat, bitsPerSample);
        if (samples == null || samples.Length == 0)
        {
            return null;
        }

        // Samples are interleaved, so the per-channel length is the total divided by the channel
        // count: one second of 44.1 kHz stereo is 88200 floats and 44100 frames.
        AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, sampleRate, false);
        clip.SetData(new Il2CppStructArray<float>(samples), 0);
        clip.hideFlags = HideFlags.DontSave;

        return clip;
    }

    private static float[]? DecodeSamples(byte[] data, short audioFormat, short bitsPerSample)
    {
        // 32-bit float data is copied byte for byte with no scaling; a trailing partial sample is
        // dropped.
        if (audioFormat == WavFormatIeeeFloat && bitsPerSample == 32)
        {
            float[] floatSamples = new float[data.Length / 4];
            Buffer.BlockCopy(data, 0, floatSamples, 0, floatSamples.Length * 4);
            return floatSamples;
        }

        if (audioFormat != WavFormatPcm)
        {
            return null;
        }

        if (bitsPerSample == 8)
        {
            float[] pcm8 = new float[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // 8-bit PCM is unsigned and centred on 128: 0 → -1, 128 → 0, and 255 → about
                // 0.992.
                pcm8[i] = (data[i] - 128) / 128f;
            }

            return pcm8;
        }

        if (bitsPerSample == 16)
        {
            // Integer division drops any trailing partial sample here and in the wider formats
            // below.
            float[] pcm16 = new float[data.Length / 2];
            for (int i = 0; i < pcm16.Length; i++)
            {
                short sample = BitConverter.ToInt16(data, i * 2);
                // Signed 16-bit little-endian: 32767 maps to about 0.99997 and -32768 maps to -1.
                pcm16[i] = sample / 32768f;
            }

            return pcm16;
        }

        if (bitsPerSample == 24)
        {
            float[] pcm24 = new float[data.Length / 3];
            for (int i = 0; i < pcm24.Length; i++)
            {
                int byteIndex = i * 3;
                int sample = data[byteIndex]
                             | (data[byteIndex + 1] << 8)
                             | (data[byteIndex + 2] << 16);

                // Sign-extends from bit 23: bytes 00 00 80 give 0x800000, which becomes -8388608
                // and maps to -1.
                if ((sample & 0x800000) != 0)
                {
                    sample |= unchecked((int)0xFF000000);
                }

                pcm24[i] = sample / 8388608f;
            }

            return pcm24;
        }

        if (bitsPerSample == 32)
        {
            float[] pcm32 = new float[data.Length / 4];
            for (int i = 0; i < pcm32.Length; i++)
            {
                int sample = BitConverter.ToInt32(data, i * 4);
                pcm32[i] = sample / 2147483648f;
            }

            return pcm32;
        }

        return null;
    }

    private static string ReadFourCc(BinaryReader reader)
    {
        // At the end of the stream fewer than four bytes come back, so the id matches no expected
        // tag.
        return System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
    }
}
