/*
 * Draws coloured geometry with OpenGL 3.3. Vertices are interleaved as x, y, R, G, B, A floats in
 * normalized device coordinates. Draw streams a whole vertex array into a buffer and draws it at
 * once; Upload keeps a mesh in a second buffer, and DrawRange draws a slice of that mesh with its x
 * scaled and shifted by the shader, so a mesh built once can be panned and zoomed. The shader
 * program, vertex arrays and buffers are made on first use, inside the render pass, because the
 * controls create their renderers before the GL context exists.
 */
using OpenTK.Graphics.OpenGL4;

namespace Ixtalin.Gpu.Rendering;

public sealed class GlColorVboRenderer
{
    private const int FloatsPerVertex = 6;
    private const int Stride = FloatsPerVertex * sizeof(float);

    private const string VertexShaderSource = """
        #version 330 core
        layout(location = 0) in vec2 position;
        layout(location = 1) in vec4 color;
        uniform vec2 xTransform;
        out vec4 vertexColor;
        void main()
        {
            gl_Position = vec4(position.x * xTransform.x + xTransform.y, position.y, 0.0, 1.0);
            vertexColor = color;
        }
        """;

    private const string FragmentShaderSource = """
        #version 330 core
        in vec4 vertexColor;
        out vec4 fragmentColor;
        void main()
        {
            fragmentColor = vertexColor;
        }
        """;

    private bool _initialized;
    private int _program;
    private int _xTransformLocation;
    private int _streamVertexArray;
    private int _streamBuffer;
    private int _meshVertexArray;
    private int _meshBuffer;
    private int _meshVertexCount;

    /// <summary>
    /// Replaces the stream buffer's contents with these vertices and draws all of them unscaled.
    /// Fewer than one whole vertex draws nothing.
    /// </summary>
    public void Draw(float[] vertices, PrimitiveType primitiveType, float lineWidth = 1f)
    {
        var vertexCount = vertices.Length / FloatsPerVertex;
        if (vertexCount == 0) return;
        EnsureInitialized();
        GL.BindVertexArray(_streamVertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _streamBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StreamDraw);
        DrawArrays(primitiveType, 0, vertexCount, lineWidth, 1f, 0f);
    }

    /// <summary>
    /// Keeps the vertices as the mesh that DrawRange draws from, replacing the previous mesh.
    /// </summary>
    public void Upload(float[] vertices)
    {
        EnsureInitialized();
        GL.BindVertexArray(_meshVertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _meshBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
        GL.BindVertexArray(0);
        _meshVertexCount = vertices.Length / FloatsPerVertex;
    }

    /// <summary>
    /// Draws vertexCount mesh vertices from firstVertex with x' = x * xScale + xOffset. The range
    /// is cut to the uploaded mesh, so nothing is drawn before the first Upload.
    /// </summary>
    public void DrawRange(PrimitiveType primitiveType, int firstVertex, int vertexCount, float lineWidth, float xScale, float xOffset)
    {
        var first = Math.Max(0, firstVertex);
        var count = Math.Min(vertexCount, _meshVertexCount - first);
        if (count <= 0) return;
        GL.BindVertexArray(_meshVertexArray);
        DrawArrays(primitiveType, first, count, lineWidth, xScale, xOffset);
    }

    private void DrawArrays(PrimitiveType primitiveType, int first, int count, float lineWidth, float xScale, float xOffset)
    {
        GL.UseProgram(_program);
        GL.Uniform2(_xTransformLocation, xScale, xOffset);
        GL.LineWidth(lineWidth);
        GL.DrawArrays(primitiveType, first, count);
        GL.BindVertexArray(0);
    }

    private void EnsureInitialized()
    {
        if (_initialized) return;
        _program = GlShaderProgram.Create(VertexShaderSource, FragmentShaderSource);
        _xTransformLocation = GL.GetUniformLocation(_program, "xTransform");
        (_streamVertexArray, _streamBuffer) = CreateVertexArray();
        (_meshVertexArray, _meshBuffer) = CreateVertexArray();
        _initialized = true;
    }

    /// <summary>
    /// Attribute 0 is the position (2 floats at offset 0), attribute 1 the colour (4 floats after
    /// it).
    /// </summary>
    private static (int VertexArray, int Buffer) CreateVertexArray()
    {
        var vertexArray = GL.GenVertexArray();
        var buffer = GL.GenBuffer();
        GL.BindVertexArray(vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, buffer);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, Stride, 0);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, Stride, 2 * sizeof(float));
        GL.EnableVertexAttribArray(1);
        GL.BindVertexArray(0);
        return (vertexArray, buffer);
    }
}
