// Stand-in for the engine's importers of art: textures and sprites from PNG files, shaders and compute shaders from their sources, and blank ones for paths with no file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Tells the Resources stand-in how to make rendering assets. A sprite from a file covers the
    /// whole image, pivot in the middle, 32 pixels a unit (the game's art scale); a missing
    /// texture or sprite is a blank (clear) 32x32 image; a missing shader is one of that name.
    /// </summary>
    internal static class AssetMakers
    {
        internal const float SpritePixelsPerUnit = 32f;
        private const int BlankSize = 32;

        internal static void Register()
        {
            Resources.FileMakers[typeof(Texture2D)] = TextureFrom;
            Resources.FileMakers[typeof(Sprite)] = SpriteFrom;
            Resources.FileMakers[typeof(Shader)] = ShaderFrom;
            Resources.FileMakers[typeof(ComputeShader)] = ComputeShaderFrom;
            Resources.Placeholders[typeof(Texture2D)] = path => Blank(path);
            Resources.Placeholders[typeof(Sprite)] = path => SpriteOf(Blank(path));
            Resources.Placeholders[typeof(Shader)] = path => Shader.Named(path);
            Resources.Placeholders[typeof(ComputeShader)] = path => ComputeShader.Make(path, null);
            Resources.Placeholders[typeof(Material)] = path => new Material(SpriteRenderer.SpriteDefault);
        }

        private static Texture2D Blank(string path)
        {
            var texture = new Texture2D(BlankSize, BlankSize, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            int slash = path.LastIndexOf('/');
            texture.name = slash < 0 ? path : path.Substring(slash + 1);
            return texture;
        }

        private static Sprite SpriteOf(Texture2D texture)
        {
            if (texture is null)
            {
                return null;
            }
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), SpritePixelsPerUnit, 0, SpriteMeshType.Tight);
            sprite.name = texture.name;
            return sprite;
        }

        private static Object TextureFrom(string file)
        {
            if (!string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, name = Path.GetFileNameWithoutExtension(file) };
            if (!texture.LoadImage(File.ReadAllBytes(file)))
            {
                Object.DestroyImmediate(texture);
                return null;
            }
            return texture;
        }

        private static Object SpriteFrom(string file)
        {
            return SpriteOf(TextureFrom(file) as Texture2D);
        }

        /// <summary>A shader named as its source says (Shader "Name"), knowing the properties its Properties block declares.</summary>
        private static Object ShaderFrom(string file)
        {
            string extension = Path.GetExtension(file);
            if (!string.Equals(extension, ".shader", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string source = File.ReadAllText(file);
            Match named = Regex.Match(source, "Shader\\s+\"([^\"]+)\"");
            Shader shader = Shader.Named(named.Success ? named.Groups[1].Value : Path.GetFileNameWithoutExtension(file));
            var declared = new HashSet<string>(StringComparer.Ordinal);
            Match block = Regex.Match(source, "Properties\\s*\\{");
            if (block.Success)
            {
                int depth = 1;
                int at = block.Index + block.Length;
                int start = at;
                while (at < source.Length && depth > 0)
                {
                    if (source[at] == '{') depth++;
                    else if (source[at] == '}') depth--;
                    at++;
                }
                foreach (Match property in Regex.Matches(source.Substring(start, Math.Max(0, at - start - 1)), "(?m)^\\s*(?:\\[[^\\]]*\\]\\s*)*(_\\w+)\\s*\\("))
                {
                    declared.Add(property.Groups[1].Value);
                }
            }
            shader._declared = declared;
            int passes = Regex.Matches(source, "\\bPass\\s*\\{").Count;
            shader._passCount = Math.Max(1, passes);
            return shader;
        }

        /// <summary>A compute shader whose kernels are the source's #pragma kernel lines, in order.</summary>
        private static Object ComputeShaderFrom(string file)
        {
            if (!string.Equals(Path.GetExtension(file), ".compute", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var kernels = new List<string>();
            foreach (Match kernel in Regex.Matches(File.ReadAllText(file), "#pragma\\s+kernel\\s+(\\w+)"))
            {
                kernels.Add(kernel.Groups[1].Value);
            }
            return ComputeShader.Make(Path.GetFileNameWithoutExtension(file), kernels);
        }
    }
}
