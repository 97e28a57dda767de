// Stand-in for the Unity engine: rendering, animation and audio components. Rendering parts are plain
// holders of what the scripts set; AudioSource keeps real timing on the simulated dsp clock.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, nothing here draws, animates or makes sound: renderers, materials and
    /// animators only keep what scripts set, and an AudioSource only tracks a position on the frame
    /// clock.
    /// </summary>
    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Material source)
        {
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
        }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string property, float value) => floats[property] = value;
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Renderer : Component
    {
        Material mat;
        public Material material { get => mat ??= new Material(); set => mat = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; }
        public int[] triangles { get; private set; }
        public void SetVertices(Vector3[] v) => vertices = v;
        /// <summary>
        /// The submesh index is ignored and the indices go unchecked here, while Unity stores
        /// triangles per submesh and rejects indices past the vertex count.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Camera : Behaviour { }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => values[name] = value;
        public bool GetBool(string name) => values.TryGetValue(name, out var v) && (bool)v;
        public void SetInteger(string name, int value) => values[name] = value;
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// A texture made by the constructor returns an empty array from GetPixels32 until
        /// LoadImage runs, while Unity returns width times height pixels; the array handed out is
        /// the one kept here, not a copy.
        /// </summary>
        Color32[] pixels = new Color32[0];
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height)
        {
            // as the engine: a size past its largest texture is refused
            if (width < 0 || height < 0 || width > 16384 || height > 16384) throw new ArgumentException("Failed to create texture because of invalid parameters.");
            this.width = width;
            this.height = height;
        }

        /// <summary>Decodes a PNG (StbImageSharp) and takes its size; false when the data is no image.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                pixels = new Color32[width * height];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Color32[] GetPixels32() => pixels;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped in this stub; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public enum AudioType { UNKNOWN, MPEG, WAV, OGGVORBIS }

    public class AudioClip : Object
    {
        public float length { get; internal set; }

        /// <summary>The clip's length is summed from its MP3 frame headers (NAudio.Core); nothing is decoded.</summary>
        internal static AudioClip FromMp3(string name, byte[] data)
        {
            double seconds = 0;
            try
            {
                using var stream = new MemoryStream(data);
                Mp3Frame frame;
                while ((frame = Mp3Frame.LoadFromStream(stream)) != null) seconds += (double)frame.SampleCount / frame.SampleRate;
            }
            catch (Exception) { }
            return new AudioClip { name = name, length = (float)seconds };
        }
    }

    /// <summary>No sound device: playing is only a position on the dsp clock.</summary>
    public class AudioSource : Behaviour
    {
        bool playing;
        double startDsp;
        float held;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;

        double length => clip?.length ?? 0;
        public bool isPlaying => playing && clip != null && AudioSettings.dspTime - startDsp < length;

        public float time
        {
            get => playing ? (float)Math.Clamp(AudioSettings.dspTime - startDsp, 0, length) : held;
            set { held = value; startDsp = AudioSettings.dspTime - value; }
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double when)
        {
            if (clip == null) return;
            startDsp = when - held;
            playing = true;
        }

        public void Pause()
        {
            held = time;
            playing = false;
        }

        public void Stop()
        {
            playing = false;
            held = 0;
        }
    }
}

namespace System.Media
{
    /// <summary>Stand-in for the Windows-only SoundPlayer: no device, Play only reads the file.</summary>
    public class SoundPlayer
    {
        readonly string path;
        public SoundPlayer(string soundLocation) => path = soundLocation;

        public void Play()
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Please be sure a sound file exists at the specified location.", path);
            // Only the file's presence is checked, and the bytes are read and discarded, so a file
            // that is not a wave file passes here, where the Windows player throws
            // InvalidOperationException.
            File.ReadAllBytes(path);
        }
    }
}
