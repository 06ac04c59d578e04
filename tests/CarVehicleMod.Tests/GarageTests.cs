/*
 * Drives the F1 vehicle garage through clicks, typing and keys, and reads the drawn screen text
 * and GUI records. Opening it lists eight loaded vehicles. Search text and category chips narrow
 * the rows, and a selected row shows its details and a preview model on a scene object named
 * VehicleGaragePreview. Escape or the ✕ button closes the menu and removes that preview object,
 * and the menu refuses to open while the player is seated.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class GarageTests
    {
        [Fact]
        public void F1_ListsVehicles_SearchFilters_RowSelects_EscapeCloses()
        {
            using var s = new Session();
            s.Run("key F1", "frames 2");
            foreach (string name in new[] { "HMMWV M998", "LAV-AD", "MXT-MV", "M1117 Guardian", "C-130 Hercules", "Cougar H", "M3A3 Bradley", "MTVR MK23" })
                Assert.Contains(name, s.Screen());

            s.Run("click Search", "type brad", "frames 2");
            // Typing "brad" leaves only the Bradley of the eight loaded vehicles.
            Assert.Contains("1 shown · 8 loaded", s.Screen());
            s.Run("click M3A3 Bradley", "frames 2");
            Assert.Contains("tracked · 25mm turret · smoke · passengers · trunk", s.Screen()); // the details column
            Assert.Contains("drag to rotate", s.Screen());                                      // the preview card holds a model
            // Single also asserts there is exactly one preview stage. The selected model must sit
            // under its Pivot child.
            Assert.NotNull(EngineLoop.FindAll("VehicleGaragePreview").Single().transform.Find("Pivot/m3a3_bradley_model"));

            s.Run("key Escape", "frames 2");
            Assert.DoesNotContain("Vehicle Garage", s.Screen());
        }

        [Fact]
        public void CategoryChips_FilterTheList_AndCloseButtonCloses()
        {
            using var s = new Session();
            s.Run("key F1", "frames 2");
            // The chip counts add up to the total: 3 + 3 + 1 + 1 = 8.
            Assert.Contains("All  8  |  Wheeled  3  |  Armored  3  |  Tracked  1  |  Air  1", s.Screen());

            (string chip, string[] rows)[] cases =
            {
                ("Wheeled", new[] { "HMMWV M998", "MXT-MV", "MTVR MK23" }),
                ("Armored", new[] { "LAV-AD", "M1117 Guardian", "Cougar H" }),
                ("Tracked", new[] { "M3A3 Bradley" }),
                ("Air", new[] { "C-130 Hercules" }),
            };
            foreach (var (chip, rows) in cases)
            {
                // The click text keeps the two trailing spaces that separate each chip's name from
                // its count in the strip above.
                s.Run("click " + chip + "  ", "frames 2");
                // The rows are compared in top-to-bottom order, so the list order matters as well
                // as its contents.
                Assert.Equal(rows, ListedRows());
            }

            s.Run("click ✕", "frames 2");
            Assert.DoesNotContain("Vehicle Garage", s.Screen());
            Assert.Empty(EngineLoop.FindAll("VehicleGaragePreview")); // the closed menu frees its preview stage
        }

        [Fact]
        public void F1_WhileSeated_IsRefusedWithItsHudMessage()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            Vector3 p = v.transform.position;
            // Stands 1.5 m to the vehicle's side facing yaw 90 and boards with E. F1 is then
            // pressed while seated.
            s.Run($"at {p.x - 1.5f} 0 {p.z} 90", "frames 3", "key E", "frames 5", "key F1", "frames 2");

            Assert.Contains("[HUD] Cannot spawn while seated — exit the vehicle first [E].", s.Log);
            Assert.DoesNotContain("Vehicle Garage", s.Screen());
        }

        // Row names drawn in the list column (left of the details column), top to bottom.
        private static string[] ListedRows() =>
            GUI.LastFrame.Where(r => r.Kind == GUIRecordKind.Label && r.Rect.x < 1030f && r.Rect.height == 22f)
                .OrderBy(r => r.Rect.y).Select(r => r.Text).ToArray();
    }
}
