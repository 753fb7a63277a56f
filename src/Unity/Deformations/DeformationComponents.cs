/*
 * Defines two ECS dynamic-buffer element types, each wrapping one value: a float or a float3x4.
 */
using Unity.Entities;
using Unity.Mathematics;
#pragma warning disable 0282

namespace Unity.Deformations
{
    public struct BlendShapeWeight : IBufferElementData
    {
        public float Value;
    }

    public struct SkinMatrix : IBufferElementData
    {
        public float3x4 Value;
    }
}
