/*
 * Stand-in for OpenTK's OpenGL4 bindings (the served OpenTK 2.0.0 lacks this API): the static GL
 * class with only the calls Ixtalin.Gpu makes, and the enums they take, whose values are the
 * OpenGL constants. No OpenGL renderer is rebuilt here: every call does nothing and returns a
 * neutral value (object names 0, uniform locations -1, queried integers 0, empty logs). Compile and
 * link status read as GL_TRUE, so the project's renderers run on.
 */
namespace OpenTK.Graphics.OpenGL4;

public static class GL
{
    public static void ClearColor(float red, float green, float blue, float alpha) { }
    public static void Clear(ClearBufferMask mask) { }
    public static void Enable(EnableCap cap) { }
    public static void Disable(EnableCap cap) { }
    public static void BlendFunc(BlendingFactor source, BlendingFactor destination) { }
    public static void LineWidth(float width) { }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }

    public static int GenVertexArray() => 0;
    public static void BindVertexArray(int array) { }
    public static int GenBuffer() => 0;
    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
    public static void EnableVertexAttribArray(int index) { }

    public static int CreateShader(ShaderType type) => 0;
    public static void ShaderSource(int shader, string source) { }
    public static void CompileShader(int shader) { }
    public static void GetShader(int shader, ShaderParameter parameter, out int value) => value = 1;
    public static string GetShaderInfoLog(int shader) => string.Empty;
    public static void DeleteShader(int shader) { }
    public static int CreateProgram() => 0;
    public static void AttachShader(int program, int shader) { }
    public static void DetachShader(int program, int shader) { }
    public static void LinkProgram(int program) { }
    public static void GetProgram(int program, GetProgramParameterName parameter, out int value) => value = 1;
    public static string GetProgramInfoLog(int program) => string.Empty;
    public static void UseProgram(int program) { }
    public static int GetUniformLocation(int program, string name) => -1;
    public static void Uniform1(int location, int value) { }
    public static void Uniform1(int location, float value) { }
    public static void Uniform2(int location, float x, float y) { }

    public static int GetInteger(GetPName parameter) => 0;
    public static int GenTexture() => 0;
    public static void ActiveTexture(TextureUnit texture) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void TexParameter(TextureTarget target, TextureParameterName parameter, int value) { }
    public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height, int border, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
}

public enum ClearBufferMask { ColorBufferBit = 0x4000 }
public enum EnableCap { DepthTest = 0x0B71, Blend = 0x0BE2 }
public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
public enum PrimitiveType { Lines = 0x0001, LineStrip = 0x0003, Triangles = 0x0004, TriangleStrip = 0x0005 }
public enum BufferTarget { ArrayBuffer = 0x8892 }
public enum BufferUsageHint { StreamDraw = 0x88E0, StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum GetPName { MaxTextureSize = 0x0D33 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Linear = 0x2601 }
public enum TextureMagFilter { Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum PixelInternalFormat { Rgba = 0x1908 }
public enum PixelFormat { Rgba = 0x1908 }
public enum PixelType { UnsignedByte = 0x1401 }
