/*
 * Unit-tests two static helpers of MaterialShaderFixer directly, without a Session. One tells lamp
 * materials apart by name, ignoring case and the " (Instance)" suffix. The other reads a lamp's on
 * colour from _EmissionColor.
 */
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class MaterialShaderFixerTests
    {
        [Fact]
        public void LampNames_AreTheLampWords_InAnyCase_WithoutTheInstanceSuffix()
        {
            foreach (string lamp in new[] { "Headlight_L (Instance)", "TailLamp", "lens1", "FARY_front", "turn_signal", "side_marker" })
                Assert.True(MaterialShaderFixer.IsLampMaterialName(lamp), lamp);
            foreach (string other in new[] { "window_glass", "body_paint", "tire (Instance)" })
                Assert.False(MaterialShaderFixer.IsLampMaterialName(other), other);
        }

        [Fact]
        public void LampOnColour_IsTheAuthoredEmission_WhenAnyChannelIsAbove001()
        {
            var mat = new Material(Shader.Find("Standard"));
            // A fresh Standard material that has never had _EmissionColor set must not report a
            // lamp colour.
            Assert.False(MaterialShaderFixer.TryGetLampOnColor(mat, out _)); // no _EmissionColor at all

            mat.SetColor("_EmissionColor", new Color(0.01f, 0.01f, 0.01f));
            // A value of 0.01 on every channel is not above the threshold, so it still counts as
            // no emission.
            Assert.False(MaterialShaderFixer.TryGetLampOnColor(mat, out _));

            mat.SetColor("_EmissionColor", new Color(0f, 0.02f, 0f, 0.3f));
            Assert.True(MaterialShaderFixer.TryGetLampOnColor(mat, out Color on));
            // Only one channel needs to pass 0.01. The alpha of 0.3 comes back as 1.
            Assert.Equal(new Color(0f, 0.02f, 0f, 1f), on);
        }
    }
}
