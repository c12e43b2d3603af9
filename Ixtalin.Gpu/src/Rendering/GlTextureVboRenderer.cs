/*
 * Draws an RGBA texture with OpenGL 3.3 on a quad. UploadRgba replaces the texture with tightly
 * packed 8-bit RGBA pixels whose first row is the bottom of the image. Draw covers the whole view
 * and shows the horizontal texture range u0..u1, so a wide texture can be scrolled. The watermark
 * places a smaller, faint quad through DrawQuad. GL objects are made on first use, inside the
 * render pass.
 */
using OpenTK.Graphics.OpenGL4;

namespace Ixtalin.Gpu.Rendering;

public sealed class GlTextureVboRenderer
{
    private const int FloatsPerVertex = 4;
    private const int Stride = FloatsPerVertex * sizeof(float);

    private const string VertexShaderSource = """
        #version 330 core
        layout(location = 0) in vec2 position;
        layout(location = 1) in vec2 textureCoordinate;
        out vec2 vertexTextureCoordinate;
        void main()
        {
            gl_Position = vec4(position, 0.0, 1.0);
            vertexTextureCoordinate = textureCoordinate;
        }
        """;

    private const string FragmentShaderSource = """
        #version 330 core
        in vec2 vertexTextureCoordinate;
        uniform sampler2D image;
        uniform float opacity;
        out vec4 fragmentColor;
        void main()
        {
            vec4 texel = texture(image, vertexTextureCoordinate);
            fragmentColor = vec4(texel.rgb, texel.a * opacity);
        }
        """;

    private bool _initialized;
    private int _program;
    private int _imageLocation;
    private int _opacityLocation;
    private int _vertexArray;
    private int _buffer;
    private int _texture;
    private bool _hasTexture;
    private int? _maxTextureSize;

    /// <summary>
    /// The largest texture width or height the driver accepts; read once, inside the render pass.
    /// </summary>
    public int MaxTextureSize => _maxTextureSize ??= GL.GetInteger(GetPName.MaxTextureSize);

    public void UploadRgba(int width, int height, byte[] pixels)
    {
        if (width <= 0 || height <= 0) return;
        EnsureInitialized();
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        _hasTexture = true;
    }

    /// <summary>
    /// Covers the whole view: the left edge shows u0, the right edge u1, bottom to top v 0..1.
    /// </summary>
    public void Draw(float u0, float u1) => DrawQuad(-1f, -1f, 1f, 1f, u0, u1, 1f);

    /// <summary>
    /// Draws the texture on the rectangle x0,y0..x1,y1 in normalized device coordinates with its
    /// alpha scaled by opacity. Nothing is drawn before the first upload.
    /// </summary>
    internal void DrawQuad(float x0, float y0, float x1, float y1, float u0, float u1, float opacity)
    {
        if (!_hasTexture) return;
        float[] vertices =
        [
            x0, y0, u0, 0f,
            x1, y0, u1, 0f,
            x0, y1, u0, 1f,
            x1, y1, u1, 1f
        ];
        GL.BindVertexArray(_vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _buffer);
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StreamDraw);
        GL.UseProgram(_program);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.Uniform1(_imageLocation, 0);
        GL.Uniform1(_opacityLocation, opacity);
        GL.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.BindVertexArray(0);
    }

    private void EnsureInitialized()
    {
        if (_initialized) return;
        _program = GlShaderProgram.Create(VertexShaderSource, FragmentShaderSource);
        _imageLocation = GL.GetUniformLocation(_program, "image");
        _opacityLocation = GL.GetUniformLocation(_program, "opacity");

        _vertexArray = GL.GenVertexArray();
        _buffer = GL.GenBuffer();
        GL.BindVertexArray(_vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _buffer);
        // Attribute 0 is the position, attribute 1 the texture coordinate, two floats each.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, Stride, 0);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, Stride, 2 * sizeof(float));
        GL.EnableVertexAttribArray(1);
        GL.BindVertexArray(0);

        // Linear filtering smooths a texture that is stretched or shrunk; clamping keeps the edges
        // from wrapping around.
        _texture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        _initialized = true;
    }
}
