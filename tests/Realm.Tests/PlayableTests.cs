/*
 * Provides the harness the scene tests share and runs the built host end to end. Game sets the
 * data-folder environment variable, builds a PlayerHost at a fixed 1/60 s step and wraps its
 * screen text, scene lookups, frame stepping and teleporting. RunProcess launches the host as a
 * separate dotnet process and returns its exit code and output. PlayableRunTests uses both: two
 * tests check the JSON files that smoke and profile runs write, and one checks the profile scene's
 * population split and its failure exit when the population never appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using NORREDOR.DOTS.Playable;
using NORREDOR.DOTS.Realm;
using Unity.Entities;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace Realm.Tests
{
    /// <summary>The engine stand-in is one process-wide scene, so these tests run alone.</summary>
    [CollectionDefinition("Player", DisableParallelization = true)]
    public sealed class PlayerCollection { }

    /// <summary>One run of the launcher's scene in the host loop at a fixed 60 frames a second.</summary>
    internal sealed class Game
    {
        /// <summary>
        /// The host is exposed so tests can step frames directly and read ExitCode.
        /// </summary>
        public readonly PlayerHost Host;

        public Game(string scene, string dataPath = null)
        {
            // The variable is set before the host is built, so the new run sees this folder.
            // Passing the same dataPath to a later Game lets it load the earlier run's saved
            // state.
            Environment.SetEnvironmentVariable(PlayerHost.PersistentDataPathVariable, dataPath ?? NewDataPath());
            Host = new PlayerHost(scene, 1d / 60d, TextWriter.Null);
        }

        /// <summary>
        /// Each call creates a new uniquely named folder under the system temp path.
        /// </summary>
        public static string NewDataPath() => Directory.CreateTempSubdirectory("realm-test-").FullName;

        /// <summary>
        /// Shows, Until and the text assertions all match substrings of these screen lines joined
        /// with newlines.
        /// </summary>
        public string Text => string.Join("\n", Host.Screen);
        /// <summary>
        /// Each access looks the object up by name again, so the result follows the current run's
        /// scene.
        /// </summary>
        public Transform Player => GameObject.Find("Realm Explorer").transform;
        public RealmPlayableShellController Shell => GameObject.Find("Realm Playable Shell").GetComponent<RealmPlayableShellController>();

        /// <summary>Asserts that the last frame drew a text containing this one.</summary>
        public void Shows(string text) => Assert.True(Text.Contains(text), "'" + text + "' is not on the screen:\n" + Text);

        public void Do(params string[] commands) => Host.Run(commands);

        /// <summary>
        /// The text is checked before every frame, so if it is already on screen no frame runs. The
        /// last check runs after the final frame, so text that first appears on frame maximumFrames
        /// still counts.
        /// </summary>
        public bool Until(string text, int maximumFrames)
        {
            for (int i = 0; i < maximumFrames && !Text.Contains(text); i++) Host.RunFrames(1);
            return Text.Contains(text);
        }

        public void Teleport(Vector3 position)
        {
            // Height is forced to 0 whatever the target's y, and two frames then run so the move
            // takes effect before the next command.
            Player.position = new Vector3(position.x, 0f, position.z);
            Do("wait 2");
        }

        /// <summary>Runs the built host as its own process with standard input closed.</summary>
        public static (int ExitCode, string Output) RunProcess(string dataPath, params string[] arguments)
        {
            // Falls back to the dotnet on PATH when the variable is not set.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment[PlayerHost.PersistentDataPathVariable] = dataPath;
            using Process process = Process.Start(start);
            // Closing input right away gives the host end-of-file on any read from standard input.
            process.StandardInput.Close();
            // All output is read before waiting, so a full output pipe cannot block the child
            // while the test waits for it.
            string output = process.StandardOutput.ReadToEnd();
            // The host gets up to 180000 ms, three minutes, to quit.
            Assert.True(process.WaitForExit(180000), "the host did not quit");
            return (process.ExitCode, output);
        }
    }

    [Collection("Player")]
    public sealed class PlayableRunTests
    {
        [Fact]
        public void SmokeRunDefeatsTheTargetImportsOneReceiptAndExitsZero()
        {
            string data = Game.NewDataPath();
            string result = Path.Combine(data, "out", "smoke.json");
            var (code, output) = Game.RunProcess(data, "playable", "-nanores-playable-smoke=" + result);
            Assert.Equal(0, code);
            // The smoke run reports one entity, five hits and one defeat, matching the five-hit
            // kill in the gameplay test.
            Assert.Contains("NANORES_MMO_045A_SMOKE_COMPLETE passed=True entities=1 hits=5 defeats=1", output);
            var smoke = System.Text.Json.JsonDocument.Parse(File.ReadAllText(result)).RootElement;
            Assert.Equal(250, smoke.GetProperty("SolarPlasmaProjectionRaw").GetInt64());
            Assert.Equal(1, smoke.GetProperty("AppliedAwards").GetInt32());
            Assert.Equal(5, smoke.GetProperty("AcceptedHits").GetInt32());
            Assert.Equal(0, smoke.GetProperty("RejectedShots").GetInt32());
            // Besides the receipt projection of 250 and the hit counts, the smoke JSON records 300
            // sampled frames.
            Assert.Equal(300, smoke.GetProperty("SampleFrames").GetInt32());
        }

        [Fact]
        public void ProfileRunSamplesTheTierAndExitsZero()
        {
            string data = Game.NewDataPath();
            string result = Path.Combine(data, "profile.json");
            // The tier argument overrides the default tier of 10000 seen in the in-process profile
            // test.
            var (code, output) = Game.RunProcess(data, "profile", "-teltavo-dots-tier=2000", "-teltavo-profile-output=" + result);
            Assert.Equal(0, code);
            Assert.Contains("TELTAVO_DOTS_PROFILE_COMPLETE MMO tier=2000 entities=2000", output);
            var profile = System.Text.Json.JsonDocument.Parse(File.ReadAllText(result)).RootElement;
            Assert.Equal(2000, profile.GetProperty("Tier").GetInt32());
            Assert.Equal(2000, profile.GetProperty("EntityCount").GetInt32());
            Assert.Equal(120, profile.GetProperty("WarmupFrames").GetInt32());
            Assert.Equal(600, profile.GetProperty("SampleFrames").GetInt32());
            // Only a positive average frame time is required, since the real timing varies from
            // machine to machine.
            Assert.True(profile.GetProperty("AverageFrameMilliseconds").GetDouble() > 0d);
        }

        [Fact]
        public void ProfileSplitsTheTierAndWritesTheFailureWhenNoPopulationAppears()
        {
            var game = new Game("profile");
            // Three frames are enough for the default population to be spawned and counted.
            game.Do("wait 3");
            EntityManager entities = World.DefaultGameObjectInjectionWorld.EntityManager;
            using (var agents = entities.CreateEntityQuery(ComponentType.ReadOnly<RealmAgent>()))
            using (var projectiles = entities.CreateEntityQuery(ComponentType.ReadOnly<RealmProjectile>()))
            using (var stats = entities.CreateEntityQuery(ComponentType.ReadOnly<RealmPopulationStats>()))
            {
                // The default tier of 10000 is split 80/10/10.
                Assert.Equal(8000, agents.CalculateEntityCount());
                Assert.Equal(1000, projectiles.CalculateEntityCount());
                Assert.Equal(10000, stats.GetSingleton<RealmPopulationStats>().Total);
            }

            string data = Game.NewDataPath();
            game = new Game("profile", data);
            using (var stats = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<RealmPopulationStats>()))
            {
                // Removing the stats singleton means the run never sees a population.
                World.DefaultGameObjectInjectionWorld.EntityManager.DestroyEntity(stats.GetSingletonEntity());
            }
            game.Host.RunFrames(1200);
            // After 1200 frames without a population the host has not exited yet; within 10 more
            // it exits with 1 and writes the failure message into the profile JSON in the data
            // folder.
            Assert.Null(game.Host.ExitCode);
            game.Host.RunFrames(10);
            Assert.Equal(1, game.Host.ExitCode);
            string failure = File.ReadAllText(Path.Combine(data, "teltavo-mmo-dots-profile.json"));
            Assert.Contains("MMO DOTS population was not ready after 1200 frames.", failure);

            // Stats with no spawned population are not taken for the tier either.
            game = new Game("profile");
            EntityManager world = World.DefaultGameObjectInjectionWorld.EntityManager;
            using (var pending = world.CreateEntityQuery(ComponentType.ReadOnly<RealmBootstrapPending>()))
            {
                // Removing the pending marker leaves the stats but no spawned population, and the
                // run must still fail with exit code 1.
                world.RemoveComponent<RealmBootstrapPending>(pending.GetSingletonEntity());
            }
            game.Host.RunFrames(1210);
            Assert.Equal(1, game.Host.ExitCode);
        }
    }
}
