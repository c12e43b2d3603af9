/*
 * Compiles and links the vertex and fragment shaders of the renderers into one OpenGL program and
 * reports a compile or link failure with the driver's log.
 */
using OpenTK.Graphics.OpenGL4;

namespace Ixtalin.Gpu.Rendering;

internal static class GlShaderProgram
{
    public static int Create(string vertexSource, string fragmentSource)
    {
        var vertexShader = Compile(ShaderType.VertexShader, vertexSource);
        var fragmentShader = Compile(ShaderType.FragmentShader, fragmentSource);
        var program = GL.CreateProgram();
        GL.AttachShader(program, vertexShader);
        GL.AttachShader(program, fragmentShader);
        GL.LinkProgram(program);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linked);
        // The shaders are no longer needed once the program is linked.
        GL.DetachShader(program, vertexShader);
        GL.DetachShader(program, fragmentShader);
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);
        if (linked == 0) throw new InvalidOperationException($"OpenGL-Programm konnte nicht gelinkt werden: {GL.GetProgramInfoLog(program)}");
        return program;
    }

    private static int Compile(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var compiled);
        if (compiled == 0) throw new InvalidOperationException($"OpenGL-Shader ({type}) konnte nicht kompiliert werden: {GL.GetShaderInfoLog(shader)}");
        return shader;
    }
}
