// Stand-in for HDRP (UnityEngine.Rendering.HighDefinition): the light data that AddHDLight makes
// sets the plain Light it adds; ValidateMaterial checks that a material has a shader.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape
    {
        Point,
        ConeSpot,
        PyramidSpot,
        BoxSpot,
        Directional,
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        private Light Light => GetComponent<Light>();

        public bool affectsShadows { get; private set; }

        /// <summary>
        /// The temperature argument is ignored and only the colour reaches the Light. In HDRP, a
        /// temperature other than -1 also sets the light's colour temperature.
        /// </summary>
        public void SetColor(Color color, float temperature = -1f) => Light.color = color;
        public void SetIntensity(float intensity) => Light.intensity = intensity;
        public void SetRange(float range) => Light.range = range;
        public void EnableShadows(bool enabled) => affectsShadows = enabled;
    }

    public static class GameObjectExtensions
    {
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape shape)
        {
            Light light = go.AddComponent<Light>();
            light.type = shape == HDLightTypeAndShape.Point ? LightType.Point
                : shape == HDLightTypeAndShape.Directional ? LightType.Directional : LightType.Spot;
            return go.AddComponent<HDAdditionalLightData>();
        }
    }

    public static class HDMaterial
    {
        public static void ValidateMaterial(Material material)
        {
            if (material.shader == null) throw new System.ArgumentException("material has no shader");
        }
    }
}
