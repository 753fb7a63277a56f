// Stand-in for the Unity Entities Graphics package, Unity.Transforms' LocalTransform and the
// render settings enums of UnityEngine.Rendering: plain data, nothing is drawn.
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum LightProbeUsage
    {
        Off
    }

    public enum MotionVectorGenerationMode
    {
        Camera
    }
}

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform FromPosition(float3 position)
        {
            return FromPositionRotationScale(position, quaternion.identity, 1f);
        }

        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale)
        {
            return new LocalTransform { Position = position, Rotation = rotation, Scale = scale };
        }
    }
}

namespace Unity.Rendering
{
    /// <summary>Which material and mesh of the entity's RenderMeshArray it draws (array indices).</summary>
    public struct MaterialMeshInfo : IComponentData, IEnableableComponent
    {
        public int Material;
        public int Mesh;
        public ushort Submesh;

        public static MaterialMeshInfo FromRenderMeshArrayIndices(int materialIndex, int meshIndex, ushort submeshIndex = 0)
        {
            return new MaterialMeshInfo { Material = materialIndex, Mesh = meshIndex, Submesh = submeshIndex };
        }
    }

    public sealed class RenderMeshArray
    {
        public RenderMeshArray(Material[] materials, Mesh[] meshes)
        {
            Materials = materials;
            Meshes = meshes;
        }

        public Material[] Materials { get; }

        public Mesh[] Meshes { get; }
    }

    public struct RenderMeshDescription
    {
        public ShadowCastingMode ShadowCastingMode;
        public bool ReceiveShadows;
        public MotionVectorGenerationMode MotionVectorGenerationMode;
        public int Layer;
        public uint RenderingLayerMask;
        public LightProbeUsage LightProbeUsage;
        public bool StaticShadowCaster;

        public RenderMeshDescription(
            ShadowCastingMode shadowCastingMode,
            bool receiveShadows = false,
            MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Camera,
            int layer = 0,
            uint renderingLayerMask = uint.MaxValue,
            LightProbeUsage lightProbeUsage = LightProbeUsage.Off,
            bool staticShadowCaster = false)
        {
            ShadowCastingMode = shadowCastingMode;
            ReceiveShadows = receiveShadows;
            MotionVectorGenerationMode = motionVectorGenerationMode;
            Layer = layer;
            RenderingLayerMask = renderingLayerMask;
            LightProbeUsage = lightProbeUsage;
            StaticShadowCaster = staticShadowCaster;
        }
    }

    public static class RenderMeshUtility
    {
        /// <summary>Gives the entity its render data: mesh info (enabled), meshes and description.</summary>
        public static void AddComponents(
            Entity entity,
            EntityManager entityManager,
            in RenderMeshDescription renderMeshDescription,
            RenderMeshArray renderMeshArray,
            MaterialMeshInfo materialMeshInfo)
        {
            // Only these three values are added, and the RenderMeshArray is kept as an ordinary
            // per-entity value. Unity's version stores the array as a shared component and adds
            // further rendering components, such as bounds, instead of storing the description
            // itself.
            entityManager.AddValue(entity, materialMeshInfo);
            entityManager.AddValue(entity, renderMeshArray);
            entityManager.AddValue(entity, renderMeshDescription);
        }
    }
}
