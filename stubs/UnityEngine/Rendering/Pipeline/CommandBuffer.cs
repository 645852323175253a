// Stand-in for Unity's CommandBuffer: a recorded list of rendering commands; run, it sets globals and clears, copies and blits held pixels, and draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer : IDisposable
    {
        private readonly List<Action<State>> _commands = new List<Action<State>>();

        /// <summary>What a run of the buffer carries from one command to the next.</summary>
        internal sealed class State
        {
            internal RenderTexture Target;
        }

        public CommandBuffer()
        {
        }

        public string name { get; set; } = string.Empty;

        public void Clear()
        {
            _commands.Clear();
        }

        public void Release()
        {
            _commands.Clear();
        }

        public void Dispose()
        {
            Release();
        }

        /// <summary>Runs the recorded commands in order (what Graphics.ExecuteCommandBuffer does).</summary>
        internal void Run()
        {
            var state = new State { Target = RenderTexture.active };
            foreach (Action<State> command in _commands.ToArray())
            {
                command(state);
            }
        }

        private void Add(Action<State> command)
        {
            _commands.Add(command);
        }

        /// <summary>
        /// Records nothing in this stub, while in Unity this pair adds profiler sample markers to
        /// the buffer.
        /// </summary>
        public void BeginSample(string name)
        {
        }

        public void EndSample(string name)
        {
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            Add(s => s.Target = rt.Texture as RenderTexture);
        }

        /// <summary>
        /// The mip level is ignored here, and in the overloads below so are the cube face, the
        /// depth slice and the depth target, while Unity binds each of them.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel)
        {
            SetRenderTarget(rt);
        }

        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice)
        {
            SetRenderTarget(rt);
        }

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth)
        {
            SetRenderTarget(color);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            ClearRenderTarget(clearDepth, clearColor, backgroundColor, 1f);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            // Only colour is cleared in this stub: the depth value and the depth flag are ignored,
            // and a depth-only clear records nothing, while Unity clears the depth buffer as well.
            if (!clearColor)
            {
                return;
            }
            Add(s =>
            {
                if (s.Target != null)
                {
                    s.Target.Clear(backgroundColor);
                }
            });
        }

        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth = 1f, uint stencil = 0)
        {
            ClearRenderTarget((clearFlags & RTClearFlags.Depth) != 0, (clearFlags & RTClearFlags.Color) != 0, backgroundColor, depth);
        }

        /// <summary>
        /// This method, the matrix setter and DrawRenderer below record nothing in this stub, while
        /// in Unity they set the viewport and the matrices and draw the renderer.
        /// </summary>
        public void SetViewport(Rect pixelRect)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
        }

        public void Blit(Texture source, RenderTargetIdentifier dest)
        {
            Add(s => Graphics.Blit(source, dest.Texture as RenderTexture));
        }

        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass = -1)
        {
            Add(s => Graphics.Blit(source, dest.Texture as RenderTexture, mat, pass));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
            Add(s => Graphics.Blit(source.Texture, dest.Texture as RenderTexture));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1)
        {
            Add(s => Graphics.Blit(source.Texture, dest.Texture as RenderTexture, mat, pass));
        }

        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst)
        {
            Add(s =>
            {
                if (src.Texture != null && dst.Texture != null)
                {
                    Graphics.CopyTexture(src.Texture, dst.Texture);
                }
            });
        }

        public void SetGlobalFloat(string name, float value) => SetGlobalFloat(Shader.PropertyToID(name), value);
        public void SetGlobalFloat(int nameID, float value) => Add(s => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalInt(string name, int value) => SetGlobalInt(Shader.PropertyToID(name), value);
        public void SetGlobalInt(int nameID, int value) => Add(s => Shader.SetGlobalInt(nameID, value));
        public void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(s => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalColor(string name, Color value) => SetGlobalColor(Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) => Add(s => Shader.SetGlobalColor(nameID, value));
        public void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(Shader.PropertyToID(name), value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Add(s => Shader.SetGlobalMatrix(nameID, value));
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(s => Shader.SetGlobalTexture(nameID, value.Texture));
        public void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(Shader.PropertyToID(name), value);
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) => Add(s => Shader.SetGlobalBuffer(nameID, value));


    }

    /// <summary>Names a texture a command draws to or reads from.</summary>
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal readonly Texture Texture;
        private readonly BuiltinRenderTextureType _type;
        private readonly int _nameId;

        public RenderTargetIdentifier(Texture tex)
        {
            Texture = tex;
            _type = BuiltinRenderTextureType.PropertyName;
            _nameId = -1;
        }

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            // The active render texture is taken when the identifier is made, while Unity resolves
            // CurrentActive when the command runs.
            Texture = type == BuiltinRenderTextureType.CurrentActive ? RenderTexture.active : null;
            _type = type;
            _nameId = -1;
        }

        /// <summary>
        /// The global texture is looked up once, when the identifier is made, while Unity resolves
        /// a name ID when the buffer runs, so a texture bound to that name later is not seen here.
        /// </summary>
        public RenderTargetIdentifier(int nameID)
        {
            Texture = Shader.GetGlobalTexture(nameID);
            _type = BuiltinRenderTextureType.PropertyName;
            _nameId = nameID;
        }

        public RenderTargetIdentifier(string name)
            : this(Shader.PropertyToID(name))
        {
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);

        public bool Equals(RenderTargetIdentifier other)
        {
            return ReferenceEquals(Texture, other.Texture) && _type == other._type && _nameId == other._nameId;
        }

        public override bool Equals(object obj)
        {
            return obj is RenderTargetIdentifier other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Texture?.GetInstanceID() ?? 0, _type, _nameId);
        }

        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);

        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
    }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4,
        RenderTexture = -2,
        None = 0,
        CurrentActive = 1,
        Depth = 3
    }

    [Flags]
    public enum RTClearFlags
    {
        None = 0,
        Color = 1,
        Depth = 2,
        All = 7
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        Greater = 5,
        NotEqual = 6,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        Simple = 3
    }
}
