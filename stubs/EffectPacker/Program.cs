// Stand-in for MonoGame's effect compiler (mgfxc), which needs Windows or Wine and cannot run
// here. It packs the trail effect's hand-written GLSL vertex and fragment shaders, with the
// effect's parameters, into the MGFX format inside an .xnb that MonoGame DesktopGL loads with
// Content.Load<Effect>.
// Usage: EffectPacker <vertex.glsl> <fragment.glsl> <output.xnb>
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class Program
{
    const byte ClassScalar = 0, ClassMatrix = 2, ClassObject = 3;
    const byte TypeSingle = 3, TypeTexture2D = 7;

    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: EffectPacker <vertex.glsl> <fragment.glsl> <output.xnb>");
            return 2;
        }

        byte[] body = Body(File.ReadAllText(args[0]), File.ReadAllText(args[1]));

        var mgfx = new MemoryStream();
        using (var w = new BinaryWriter(mgfx, Encoding.UTF8, true))
        {
            w.Write(Encoding.ASCII.GetBytes("MGFX"));
            w.Write((byte)10);
            w.Write((byte)0);
            w.Write(BitConverter.ToInt32(SHA256.HashData(body), 0));
            w.Write(body);
            w.Write(Encoding.ASCII.GetBytes("MGFX"));
        }

        var xnb = new MemoryStream();
        using (var w = new BinaryWriter(xnb, Encoding.UTF8, true))
        {
            w.Write(Encoding.ASCII.GetBytes("XNBd"));
            w.Write((byte)5);
            w.Write((byte)0);
            w.Write(0);
            w.Write7BitEncodedInt(1);
            w.Write("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework");
            w.Write(0);
            w.Write7BitEncodedInt(0);
            w.Write7BitEncodedInt(1);
            w.Write((int)mgfx.Length);
            w.Write(mgfx.ToArray());
            w.Seek(6, SeekOrigin.Begin);
            w.Write((int)xnb.Length);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2])));
        File.WriteAllBytes(args[2], xnb.ToArray());
        return 0;
    }

    // Parameters 0-2 (World, View, Projection) live in vs_uniforms_vec4, 3-4 (TrailLength,
    // LeadDistance) in ps_uniforms_vec4, and 5 (TrailTex) is sampled as ps_s0.
    static byte[] Body(string vertex, string fragment)
    {
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body, Encoding.UTF8, true))
        {
            w.Write(2);
            ConstantBuffer(w, "vs_uniforms_vec4", 12, (0, 0), (1, 4), (2, 8));
            ConstantBuffer(w, "ps_uniforms_vec4", 2, (3, 0), (4, 1));

            w.Write(2);
            Shader(w, true, vertex);
            w.Write((byte)0); // no samplers
            w.Write((byte)1); // one constant buffer: vs_uniforms_vec4
            w.Write((byte)0);
            w.Write((byte)2); // two attributes: position and texture coordinate
            Attribute(w, "vs_v0", 0);
            Attribute(w, "vs_v1", 2);

            Shader(w, false, fragment);
            w.Write((byte)1); // one sampler: 2D, texture slot 0, sampler slot 0, device state
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(false);
            w.Write("ps_s0");
            w.Write((byte)5); // bound to TrailTex
            w.Write((byte)1); // one constant buffer: ps_uniforms_vec4
            w.Write((byte)1);
            w.Write((byte)0); // no attributes

            w.Write(6);
            Parameter(w, ClassMatrix, TypeSingle, "World", 4);
            Parameter(w, ClassMatrix, TypeSingle, "View", 4);
            Parameter(w, ClassMatrix, TypeSingle, "Projection", 4);
            Parameter(w, ClassScalar, TypeSingle, "TrailLength", 1);
            Parameter(w, ClassScalar, TypeSingle, "LeadDistance", 1);
            Parameter(w, ClassObject, TypeTexture2D, "TrailTex", 0);

            w.Write(1); // one technique with one pass: vertex shader 0, pixel shader 1
            w.Write("Trail");
            w.Write(0);
            w.Write(1);
            w.Write("P0");
            w.Write(0);
            w.Write(0);
            w.Write(1);
            w.Write(false); // no blend, depth or rasterizer state
            w.Write(false);
            w.Write(false);
        }
        return body.ToArray();
    }

    // Each entry is a parameter index and the vec4 register it starts at.
    static void ConstantBuffer(BinaryWriter w, string name, int registers, params (int parameter, int register)[] entries)
    {
        w.Write(name);
        w.Write((short)(registers * 16));
        w.Write(entries.Length);
        foreach (var (parameter, register) in entries)
        {
            w.Write(parameter);
            w.Write((ushort)(register * 16));
        }
    }

    static void Shader(BinaryWriter w, bool isVertex, string glsl)
    {
        byte[] code = Encoding.UTF8.GetBytes(glsl);
        w.Write(isVertex);
        w.Write(code.Length);
        w.Write(code);
    }

    static void Attribute(BinaryWriter w, string name, byte usage)
    {
        w.Write(name);
        w.Write(usage);
        w.Write((byte)0);
        w.Write((short)0);
    }

    static void Parameter(BinaryWriter w, byte parameterClass, byte type, string name, byte size)
    {
        w.Write(parameterClass);
        w.Write(type);
        w.Write(name);
        w.Write("");
        w.Write(0);
        w.Write(size);
        w.Write(size);
        w.Write(0);
        w.Write(0);
        if (type == TypeSingle)
        {
            for (int i = 0; i < size * size; i++)
            {
                w.Write(0f);
            }
        }
    }
}
