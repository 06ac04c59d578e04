/*
 * These tests check how the camera and cursor patches behave in the session. Field reads private
 * GameCamera fields by reflection, and CamDistance measures the camera's orbit distance from the
 * player's eye point plus the camera offset. MouseLook adds up mouse deltas, which shows whether
 * mouse input still reaches game scripts.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>The camera and cursor patches.</summary>
    public class CameraTests
    {
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field throws on GetValue.
        /// </summary>
        private static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        private static Camera Cam => (Camera)Field(GameCamera.instance, "m_camera");

        private static float CamDistance(Session s) => Vector3.Distance(GameCamera.instance.transform.position, s.Player.GetEyePoint() + GameCamera.instance.m_offset);

        /// <summary>Reads the mouse each frame, as the game's mouse-look does.</summary>
        private sealed class MouseLook : MonoBehaviour
        {
            public Vector2 Total;
            /// <summary>
            /// The total keeps adding up across frames, so tests zero it before the step they
            /// measure.
            /// </summary>
            private void Update() => Total += ZInput.GetMouseDelta();
        }

        [Fact]
        public void GarageAndTrunk_FreeTheCursor_AndStopMouseLookAndInput()
        {
            using var s = new Session();
            Player p = s.Player;
            MouseLook look = new GameObject("look").AddComponent<MouseLook>();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // F1 frees the cursor. With the cursor free, ten frames of W and a 30 unit mouse move
            // must neither move nor turn the player.
            s.Run("key F1", "frames 2", "hold W 10", "mouse 30 0");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.Equal(Vector3.zero, p.transform.position);
            Assert.Equal(0f, p.transform.eulerAngles.y, 2);

            s.Run("key Escape", "frames 2");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            s.Spawn("LAV-AD");
            // Pressing E at this spot next to the LAV-AD must also free the cursor, and then mouse
            // movement must not reach MouseLook.
            s.Run("at 0 0 2 0", "key E", "frames 2");
            look.Total = Vector2.zero;
            s.Run("mouse 30 10");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Equal(Vector2.zero, look.Total);

            // Once Escape locks the cursor again, the full 30, 10 delta reaches both MouseLook and
            // the player's yaw.
            s.Run("key Escape", "frames 2", "mouse 30 10");
            Assert.Equal(new Vector2(30f, 10f), look.Total);
            Assert.Equal(30f, p.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void C130_Seated_GetsTheLongCameraDistance_GivenBackOnLeaving()
        {
            using var s = new Session();
            s.Spawn("C-130 Hercules");
            // Scrolling out by 60 must reach the C-130's 48 m limit, both as the maximum and as
            // the actual distance.
            s.Run("at -2 0 4.4 90", "key E", "frames 2", "scroll -60", "frames 2");
            Assert.Equal(48f, GameCamera.instance.m_maxDistance);
            Assert.Equal(48f, CamDistance(s), 1);

            // Leaving the seat restores the normal 6 m maximum and the 15 m flying distance.
            s.Run("key E", "frames 5");
            Assert.Equal(6f, GameCamera.instance.m_maxDistance);
            Assert.Equal(15f, (float)Field(GameCamera.instance, "m_flyingDistance"));
        }

        [Fact]
        public void LavAdGunner_CameraSitsAtTheSight_ScopeNarrowsIt_LeavingGivesItBack()
        {
            using var s = new Session();
            GameObject v = s.Spawn("LAV-AD");
            // In the gunner seat the camera stays within 4 m of the vehicle's origin at a 60
            // degree field of view. Z narrows it to 45.
            s.Run("at -1.85 0 3.9 90", "key E", "frames 2");
            Assert.True(Vector3.Distance(GameCamera.instance.transform.position, v.transform.position) < 4f);
            Assert.Equal(60f, Cam.fieldOfView);

            s.Run("key Z", "frames 2");
            Assert.Equal(45f, Cam.fieldOfView);

            s.Run("key E", "frames 5");
            Assert.Equal(60f, Cam.fieldOfView);
            Assert.True(Vector3.Angle(GameCamera.instance.transform.forward, s.Player.GetLookDir()) < 1f); // follows the player again
        }

        [Fact]
        public void Seated_OnlyOtherGeometry_PullsTheCameraIn_NotTheVehicle()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            s.Run("at -1.2 0 4.1 90", "key E", "frames 2");
            Assert.Equal(4f, CamDistance(s), 1);

            var wall = new GameObject("Wall");
            // The wall sits 1.5 m from the camera toward the eye point, so it lies between the
            // camera and the player and must pull the camera in below 3 m.
            wall.transform.position = GameCamera.instance.transform.position + (GameCamera.instance.transform.position - s.Player.GetEyePoint()).normalized * -1.5f;
            wall.AddComponent<BoxCollider>().size = Vector3.one;
            s.Run("frames 2");
            Assert.True(CamDistance(s) < 3f);

            wall.transform.SetParent(v.transform, true);               // the same box, now part of the vehicle
            s.Run("frames 2");
            Assert.Equal(4f, CamDistance(s), 1);
        }
    }
}
