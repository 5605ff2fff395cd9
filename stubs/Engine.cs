// Stand-in for the editing engine (its renderer and plug-in host) that melvimex is built against.
// Not the engine: plain system-memory textures and byte copies, with only the members that
// melvimex calls, so that the library's code can run without it.
using System;
using System.Runtime.InteropServices;

namespace melvimex
{
    public enum ColorFmt
    {
        YV12,
        NV12,
        ARGB32
    }

    /// <summary>
    /// A texture in system memory: ARGB32 keeps 4 bytes a pixel, YV12 and NV12 keep a full-size
    /// luma plane and half as much again for chroma.
    /// </summary>
    public class Texture
    {
        public int Width { get; }
        public int Height { get; }
        public ColorFmt Format { get; }
        public byte[] Pixels { get; protected set; }

        public Texture(int width, int height, ColorFmt format)
        {
            Width = width;
            Height = height;
            Format = format;
            Pixels = new byte[format == ColorFmt.ARGB32 ? width * height * 4 : width * height * 3 / 2];
        }

        /// <summary>
        /// Copies height rows of pitch bytes from buffer, as far as the texture holds them.
        /// </summary>
        public unsafe void Transfer(sbyte* buffer, int pitch, int height)
        {
            Marshal.Copy(new IntPtr(buffer), Pixels, 0, Math.Min(pitch * height, Pixels.Length));
        }
    }

    public class DynamicTexture : Texture, IDisposable
    {
        public DynamicTexture(int width, int height, ColorFmt format) : base(width, height, format)
        {
        }

        public void Dispose()
        {
            Pixels = null;
        }
    }

    /// <summary>
    /// The surface the host hands a plug-in to draw into.
    /// </summary>
    public class TargetTexture : Texture
    {
        public TargetTexture(int width, int height) : base(width, height, ColorFmt.ARGB32)
        {
        }
    }

    public class Vertex : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Row-vector 4x4 matrix, identity when new.
    /// </summary>
    public class Matrix44
    {
        public float[] M = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Scales and rotates about center, then moves by translation.
        /// </summary>
        public void SetTransform2D(Vector2 center, Vector2 scale, float rotation, Vector2 translation)
        {
            float cos = (float)Math.Cos(rotation);
            float sin = (float)Math.Sin(rotation);
            M[0] = scale.X * cos;
            M[1] = scale.X * sin;
            M[4] = -scale.Y * sin;
            M[5] = scale.Y * cos;
            M[12] = center.X - (center.X * M[0] + center.Y * M[4]) + translation.X;
            M[13] = center.Y - (center.X * M[1] + center.Y * M[5]) + translation.Y;
        }
    }

    public class DrawArg
    {
        public Vertex Vertex;
        public TargetTexture RenderingTarget;
        public Texture Texture0;
        public Matrix44 LocalWorldMatrix;
    }

    public static class Drawing
    {
        public static Vertex CreateRectVertex(int count, int width, int height, bool flip)
        {
            return new Vertex();
        }

        /// <summary>
        /// Copies Texture0's pixels into the rendering target, as far as both hold them.
        /// </summary>
        public static void Draw(DrawArg arg)
        {
            byte[] source = arg.Texture0 == null ? null : arg.Texture0.Pixels;
            if (source != null && arg.RenderingTarget != null)
            {
                Buffer.BlockCopy(source, 0, arg.RenderingTarget.Pixels, 0, Math.Min(source.Length, arg.RenderingTarget.Pixels.Length));
            }
        }
    }

    public class DrawingGPUInfo
    {
        public long vendorId;
        public string description;
    }

    public static class DrawingCaps
    {
        /// <summary>
        /// The adapter the renderer draws with; the host (or a test) may set another.
        /// </summary>
        public static DrawingGPUInfo Adapter = new DrawingGPUInfo { vendorId = 0, description = "software renderer" };

        public static DrawingGPUInfo getGPUInfo()
        {
            return Adapter;
        }
    }

    public interface IEncoder
    {
        void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq);
        void writeVideo(SystemMemorySurface surface, long sample_time);
        int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);
        void end();
        ColorFmt getInputVideoColorFormat();
    }

    public class PlanerYUVTextureSetNV
    {
    }

    public class PlanerYUVTextureSetYV
    {
    }

    public class AudioPacket
    {
    }

    public class SystemMemorySurface
    {
    }

    public class DXVAScheduleHelper
    {
    }

    public class AudioSetting
    {
    }

    public class PluginResource
    {
    }
}
