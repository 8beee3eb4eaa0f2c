using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using Xunit;

namespace HSTattooPatch.Tests
{
    /// <summary>
    /// Starts the built patcher as a user does, under Mono in a game folder, on the stand-in game.
    /// </summary>
    public class PatchTests : IDisposable
    {
        private const string Data32 = "PlayHome32bit_Data";
        private const string Data64 = "PlayHome64bit_Data";
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each test gets its own random folder under the temp path, because xUnit builds a new
        /// instance per test and Dispose removes that folder.
        /// </summary>
        private readonly string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            Directory.Delete(game, true);
        }

        private string Dll(string data)
        {
            return Path.Combine(game, data, "Managed", "Assembly-CSharp.dll");
        }

        private void LayOut(params string[] dataFolders)
        {
            foreach (string data in dataFolders)
            {
                // The Managed folder has to exist before the copies into it can succeed.
                string managed = Directory.CreateDirectory(Path.GetDirectoryName(Dll(data))).FullName;
                File.Copy(Path.Combine(Built, "Assembly-CSharp.dll"), Dll(data));
                File.Copy(Path.Combine(Built, "UnityEngine.dll"), Path.Combine(managed, "UnityEngine.dll"));
            }
        }

        private string RunPatcher()
        {
            // The quotes around the patcher path keep it as one argument even when the build
            // folder contains spaces.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Built, "HSTattooPatch.exe") + "\"")
            {
                WorkingDirectory = game,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The patcher is expected to report a backslash path, so Mono's path mapping is
            // switched on for all path kinds.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process patcher = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full output pipe from stalling the
                // child process while the test waits on it.
                string output = patcher.StandardOutput.ReadToEnd();
                patcher.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void BothDataFoldersArePatchedToPlaceOffsetsByTier()
        {
            LayOut(Data32, Data64);
            string output = RunPatcher();
            // x, y, then the scale and offset that the patched method sets on a 512 tattoo
            // whose own canvas is 512.
            float[][] rows =
            {
                new[] { 10500f, 10300f, 4f, 4f, -0.9765625f, -2.4140625f },
                new[] { 20500f, 21000f, 8f, 8f, -0.9765625f, -5.046875f },
                new[] { 500f, 300f, 1f, 1f, -0.9765625f, 0.5859375f },
                new[] { 10500f, 300f, 1f, 1f, -20.5078125f, 0.5859375f },
                new[] { 20500f, 10300f, 1f, 1f, -40.0390625f, 20.1171875f },
            };

            foreach (string data in new[] { Data32, Data64 })
            {
                Assert.Contains("Patching " + game + @"\" + data + @"\Managed\Assembly-CSharp.dll", output);
                // Loading from bytes rather than from the path leaves the file unlocked, so
                // Dispose can still delete the folder.
                Type type = Assembly.Load(File.ReadAllBytes(Dll(data))).GetType("CharaShapeCustomBase");
                object instance = Activator.CreateInstance(type);
                MethodInfo method = type.GetMethod("SetTattooOffsetAndTiling");
                foreach (float[] row in rows)
                {
                    var material = new Material();
                    method.Invoke(instance, new object[] { material, "_MainTex", 512, 512, 512, 512, row[0], row[1] });
                    Vector2 scale = material.GetTextureScale("_MainTex");
                    Vector2 offset = material.GetTextureOffset("_MainTex");
                    // Putting x and y in the compared array means a failure message shows which
                    // row went wrong.
                    Assert.Equal(row, new[] { row[0], row[1], scale.x, scale.y, offset.x, offset.y });
                }
            }
        }

        [Fact]
        public void MissingDataFolderIsReportedAndTheOtherIsStillPatched()
        {
            // Only the 64-bit folder is laid out, so the patcher hits an error on the missing
            // 32-bit one.
            LayOut(Data64);
            byte[] before = File.ReadAllBytes(Dll(Data64));

            string output = RunPatcher();

            Assert.Contains("Error Patching:", output);
            // Changed bytes show that the 64-bit file was still patched after the error.
            Assert.NotEqual(before, File.ReadAllBytes(Dll(Data64)));
        }

        [Fact]
        public void BodyBeginningWithNopIsLeftAsItWas()
        {
            LayOut(Data64);
            AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(Dll(Data64));
            var body = asm.MainModule.GetType("CharaShapeCustomBase").Methods.First(m => m.Name == "SetTattooOffsetAndTiling").Body;
            // Inserting a leading Nop changes the start of the body, and the patcher must then
            // leave the file byte for byte as it is.
            body.GetILProcessor().InsertBefore(body.Instructions[0], Instruction.Create(OpCodes.Nop));
            asm.Write(Dll(Data64));
            byte[] before = File.ReadAllBytes(Dll(Data64));

            RunPatcher();

            Assert.Equal(before, File.ReadAllBytes(Dll(Data64)));
        }
    }
}
