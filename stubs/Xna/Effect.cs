// Stand-in for XNA Framework 2.0: effects, techniques, passes and parameters. Techniques and parameters come into being when first looked up by name; a parameter keeps the last value set. No shader runs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public class EffectPool
    {
    }

    public class Effect
    {
        internal Effect(GraphicsDevice graphicsDevice)
        {
            Techniques = new EffectTechniqueCollection();
            Parameters = new EffectParameterCollection();
            // XNA starts on the first technique compiled into the effect; here the effect starts
            // on one named Default, made on first lookup like any other.
            CurrentTechnique = Techniques["Default"];
        }

        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public void CommitChanges()
        {
        }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice device, EffectPool effectPool)
            : base(device)
        {
            World = Matrix.Identity;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
            DiffuseColor = Vector3.One;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public bool TextureEnabled { get; set; }
        public bool LightingEnabled { get; set; }
        public bool PreferPerPixelLighting { get; set; }

        // Kept in the "BasicTexture" parameter, as in XNA.
        public Texture2D Texture
        {
            get { return Parameters["BasicTexture"].GetValueTexture2D(); }
            set { Parameters["BasicTexture"].SetValue(value); }
        }

        /// <summary>
        /// This sets only LightingEnabled here; XNA also sets up its three default directional
        /// lights and the ambient color.
        /// </summary>
        public void EnableDefaultLighting()
        {
            LightingEnabled = true;
        }
    }

    public class EffectTechnique
    {
        internal EffectTechnique(string name)
        {
            Name = name;
            // Each technique here has exactly one pass, named after the technique; XNA takes the
            // passes from the compiled effect.
            Passes = new EffectPassCollection(new EffectPass(name));
        }

        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    public class EffectPass
    {
        internal EffectPass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    public class EffectParameter
    {
        private object value;

        internal EffectParameter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void SetValue(float value)
        {
            this.value = value;
        }

        public void SetValue(Vector2 value)
        {
            this.value = value;
        }

        public void SetValue(Vector3 value)
        {
            this.value = value;
        }

        public void SetValue(Vector4 value)
        {
            this.value = value;
        }

        public void SetValue(Matrix value)
        {
            this.value = value;
        }

        public void SetValue(Texture value)
        {
            this.value = value;
        }

        // Arrays are copied, as the effect takes the values when they are set.
        public void SetValue(float[] value)
        {
            this.value = value.Clone();
        }

        public void SetValue(Vector4[] value)
        {
            this.value = value.Clone();
        }

        public void SetValue(Matrix[] value)
        {
            this.value = value.Clone();
        }

        public float GetValueSingle()
        {
            return Get<float>();
        }

        public Matrix GetValueMatrix()
        {
            return Get<Matrix>();
        }

        public Texture2D GetValueTexture2D()
        {
            return value as Texture2D;
        }

        public Vector4[] GetValueVector4Array(int count)
        {
            return GetArray<Vector4>(count);
        }

        // A parameter never set, or set to another type, gives the default.
        private T Get<T>()
        {
            return value is T ? (T)value : default(T);
        }

        private T[] GetArray<T>(int count)
        {
            T[] result = new T[count];
            T[] stored = value as T[];
            if (stored != null)
                Array.Copy(stored, result, Math.Min(count, stored.Length));
            return result;
        }
    }

    public class EffectTechniqueCollection
    {
        private readonly Dictionary<string, EffectTechnique> byName = new Dictionary<string, EffectTechnique>();

        internal EffectTechniqueCollection()
        {
        }

        public EffectTechnique this[string name]
        {
            get
            {
                EffectTechnique technique;
                // XNA gives null for a technique name the effect lacks; this lookup never does.
                if (!byName.TryGetValue(name, out technique))
                {
                    technique = new EffectTechnique(name);
                    byName[name] = technique;
                }
                return technique;
            }
        }
    }

    public class EffectPassCollection : IEnumerable<EffectPass>
    {
        private readonly List<EffectPass> list = new List<EffectPass>();

        internal EffectPassCollection(EffectPass pass)
        {
            list.Add(pass);
        }

        public EffectPass this[int index]
        {
            get { return list[index]; }
        }

        public IEnumerator<EffectPass> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EffectParameterCollection
    {
        private readonly Dictionary<string, EffectParameter> byName = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection()
        {
        }

        public EffectParameter this[string name]
        {
            get
            {
                EffectParameter parameter;
                // The same holds for parameters: XNA gives null for an unknown name, while here
                // any name yields a parameter that reads back defaults until it is set.
                if (!byName.TryGetValue(name, out parameter))
                {
                    parameter = new EffectParameter(name);
                    byName[name] = parameter;
                }
                return parameter;
            }
        }
    }
}
