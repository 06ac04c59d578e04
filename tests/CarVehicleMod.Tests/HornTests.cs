/*
 * Tests the horn played on H. By default it is a generated clip named HumveeHorn lasting 0.6 s. A
 * 16-bit horn.wav in a vehicle's sounds folder, inside a copied plugin folder, replaces it for
 * that vehicle. WriteWav builds those files, and the last test checks the horn stays silent from a
 * passenger seat and in the C-130's driver seat.
 */
using System;
using System.IO;
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class HornTests
    {
        /// <summary>
        /// Picks the one AudioSource whose clip is the generated horn or a loaded "horn" file.
        /// Single fails if there is none or more than one.
        /// </summary>
        private static AudioSource HornSource(GameObject v) => v.GetComponents<AudioSource>().Single(a => a.clip?.name is "HumveeHorn" or "horn");

        // A 16-bit mono RIFF/WAVE file of n samples.
        private static void WriteWav(string path, int n, short bits = 16)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new BinaryWriter(File.Create(path));
            // Data bytes are samples times bytes per sample: 11025 at 16 bits is 22050 bytes, at 8
            // bits 11025.
            int data = n * bits / 8;
            // The RIFF size field is 36 plus the data length: 4 bytes of "WAVE", the 24-byte fmt
            // chunk and the 8-byte data chunk header.
            w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk: size 16, format 1 (PCM), one channel, 22050 Hz, and a byte rate of
            // 22050 × bits / 8.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(22050 * bits / 8);
            // Block align is bytes per sample for one channel. Bits is a short, so it is written
            // as two bytes as the format requires.
            w.Write((short)(bits / 8)); w.Write(bits);
            // The sample data is all zero bytes; only the header and the length matter to these
            // tests.
            w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
        }

        [Fact]
        public void H_FromTheDriverSeat_PlaysTheGeneratedHornTone()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            AudioSource horn = HornSource(v);
            s.Board(v, "attachpoint_driver", -1f);
            Assert.False(horn.isPlaying);
            s.Run("key H", "frames 1");
            Assert.True(horn.isPlaying);
            Assert.Equal("HumveeHorn", horn.clip.name);
            // The generated tone lasts 0.6 s and has stopped by 40 frames later.
            Assert.Equal(0.6f, horn.clip.length, 2);
            s.Run("frames 40");
            Assert.False(horn.isPlaying);
        }

        [Fact]
        public void H_PlaysTheVehiclesHornFile_WhenASixteenBitWavIsInItsSounds()
        {
            string folder = Session.CopyPluginFolder();
            // 11025 samples at 22050 Hz make the 0.5 s clip length checked below.
            WriteWav(Path.Combine(folder, "lav-ad", "sounds", "horn.wav"), 11025);
            // The HMMWV gets an 8-bit file in the same folder, so the second session can check it
            // is not used.
            WriteWav(Path.Combine(folder, "humvee", "sounds", "horn.wav"), 11025, bits: 8);
            using (var s = new Session(folder: folder))
            {
                GameObject lav = s.Spawn("LAV-AD");
                Assert.Contains("Custom horn loaded: horn.wav from sounds", s.Log);
                s.Board(lav, "attachpoint_driver", -1.85f);
                s.Run("key H", "frames 1");
                AudioSource horn = HornSource(lav);
                Assert.True(horn.isPlaying);
                Assert.Equal("horn", horn.clip.name);
                Assert.Equal(0.5f, horn.clip.length, 2);
            }
            // An 8-bit file isn't read: the generated tone stands in.
            using (var s = new Session(folder: folder))
            {
                Assert.Equal("HumveeHorn", HornSource(s.Spawn("HMMWV M998")).clip.name);
                Assert.DoesNotContain("Custom horn loaded", s.Log);
            }
        }

        [Fact]
        public void H_IsSilent_FromAPassengerSeat_AndInTheC130()
        {
            using (var s = new Session())
            {
                GameObject v = s.Spawn("HMMWV M998");
                s.Board(v, "Passenger1", 1f);
                s.Run("key H", "frames 1");
                // The player is seated, yet H plays nothing from a passenger seat.
                Assert.True(HumveeSeating.IsLocalPlayerSeatedNow());
                Assert.False(HornSource(v).isPlaying);
            }
            using (var s = new Session())
            {
                GameObject v = s.Spawn("C-130 Hercules");
                s.Board(v, "attachpoint_driver", -2f);
                s.Run("key H", "frames 1");
                // In the C-130 even the driver seat gives no horn.
                Assert.True(HumveeSeating.IsLocalPlayerInDriverSeatNow());
                Assert.False(HornSource(v).isPlaying);
            }
        }
    }
}
