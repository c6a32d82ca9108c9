// Stand-in for Unity's textures, fonts and audio (UnityEngine.Texture, Texture2D, ImageConversion,
// Font, AudioClip, AudioSource): textures keep their pixels and size, PNGs are read for their size
// only, and playing a sound prints the clip's name.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < width && y >= 0 && y < height) pixels[y * width + x] = color;
        }

        // Uploads to the graphics card in Unity; the pixels here are already where they are read.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from a PNG's IHDR chunk (the first chunk, right after the signature); the
        // pixels are not decoded and stay blank. Anything that is not a PNG is refused.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        private static int BigEndian(byte[] b, int at) { return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]; }
    }

    public class Font : Object { }

    public class AudioClip : Object
    {
        private float[] samples;
        private int channels;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > samples.Length) return false;
            Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        // No sound card here: the clip's name is printed instead.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) EngineHost.Output("[sound] " + clip.name);
        }
    }
}
