// Stand-in for XNA Framework 2.0: models. A loaded model has no meshes; its bones come into being when first looked up by name.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Graphics
{
    public class Model
    {
        internal Model()
        {
            Meshes = new ModelMeshCollection(new List<ModelMesh>());
            Bones = new ModelBoneCollection();
        }

        public ModelMeshCollection Meshes { get; private set; }
        public ModelBoneCollection Bones { get; private set; }
        public object Tag { get; set; }

        // Each bone's transform times those of its parents.
        public void CopyAbsoluteBoneTransformsTo(Matrix[] destinationBoneTransforms)
        {
            // There is no null or length check as in XNA. An array that is too short throws
            // IndexOutOfRangeException here, and with no bones a null array passes.
            for (int i = 0; i < Bones.Count; i++)
            {
                Matrix m = Bones[i].Transform;
                for (ModelBone p = Bones[i].Parent; p != null; p = p.Parent)
                    m = m * p.Transform;
                destinationBoneTransforms[i] = m;
            }
        }
    }

    public class ModelBone
    {
        internal ModelBone(string name, int index)
        {
            Name = name;
            Index = index;
            Transform = Matrix.Identity;
        }

        public string Name { get; private set; }
        public int Index { get; private set; }
        public Matrix Transform { get; set; }
        public ModelBone Parent { get; internal set; }
    }

    public class ModelMesh
    {
        internal ModelMesh()
        {
            Effects = new ModelEffectCollection(new List<Effect>());
            MeshParts = new ModelMeshPartCollection(new List<ModelMeshPart>());
        }

        public ModelBone ParentBone { get; internal set; }
        public ModelEffectCollection Effects { get; private set; }
        public ModelMeshPartCollection MeshParts { get; private set; }
        public IndexBuffer IndexBuffer { get; internal set; }
        public VertexBuffer VertexBuffer { get; internal set; }

        /// <summary>
        /// Empty, so nothing is drawn, whereas XNA draws every part of the mesh with its effect.
        /// </summary>
        public void Draw()
        {
        }
    }

    public class ModelMeshPart
    {
        internal ModelMeshPart()
        {
        }

        public VertexDeclaration VertexDeclaration { get; internal set; }
        public int StreamOffset { get; internal set; }
        public int VertexStride { get; internal set; }
        public int BaseVertex { get; internal set; }
        public int NumVertices { get; internal set; }
        public int StartIndex { get; internal set; }
        public int PrimitiveCount { get; internal set; }
        public Effect Effect { get; set; }
    }

    public class ModelBoneCollection : ReadOnlyCollection<ModelBone>
    {
        internal ModelBoneCollection()
            : base(new List<ModelBone>())
        {
        }

        public ModelBone this[string boneName]
        {
            get
            {
                foreach (ModelBone bone in Items)
                {
                    if (bone.Name == boneName)
                        return bone;
                }
                // XNA throws KeyNotFoundException for an unknown name. Here the new parentless
                // identity bone also raises Bones.Count.
                ModelBone added = new ModelBone(boneName, Items.Count);
                Items.Add(added);
                return added;
            }
        }
    }

    public class ModelMeshCollection : ReadOnlyCollection<ModelMesh>
    {
        internal ModelMeshCollection(IList<ModelMesh> list)
            : base(list)
        {
        }
    }

    public class ModelMeshPartCollection : ReadOnlyCollection<ModelMeshPart>
    {
        internal ModelMeshPartCollection(IList<ModelMeshPart> list)
            : base(list)
        {
        }
    }

    public class ModelEffectCollection : ReadOnlyCollection<Effect>
    {
        internal ModelEffectCollection(IList<Effect> list)
            : base(list)
        {
        }
    }
}
