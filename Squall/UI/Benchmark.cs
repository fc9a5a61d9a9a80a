using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Squall.UI
{
    /// <summary>
    /// Walks a scripted lap through the island and writes frame times to benchmark.txt.
    /// Started by command line, and never present otherwise.
    /// </summary>
    /// <remarks>
    /// Frames rather than FPS, because a 1% low hides inside an average. The stops are
    /// the bus with everyone aboard, the square on the ground, the storm wall seen from
    /// outside and the view from inside the storm; the first seconds after each move are
    /// left out of the numbers.
    /// </remarks>
    public sealed class Benchmark : MonoBehaviour
    {
        /// <summary>
        /// This runs before the first scene loads, so the scene seed flag is already set when the
        /// match sets up, and benchmark runs stay comparable.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void KeepSeed()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-benchmark") >= 0)
            {
                MatchSimulation.KeepSceneSeed = true;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            // Without the -benchmark argument nothing is created, so normal play never gets this
            // component.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-benchmark") < 0)
            {
                return;
            }

            // Vsync off and no frame cap, so frame times measure the work and not the display's
            // refresh rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            DontDestroyOnLoad(new GameObject("Benchmark").AddComponent<Benchmark>().gameObject);

            if (SceneManager.GetActiveScene().name != "Island")
            {
                GameScenes.Load("Island");
            }
        }

        private const float BusSeconds = 30f;
        private const float GroundSeconds = 45f;
        private const float StormSeconds = 20f;
        private const float StormOffset = 60f;
        private const float StormRadius = 400f;

        private readonly List<float> _bus = new List<float>();
        private readonly List<float> _ground = new List<float>();
        private readonly List<float> _wall = new List<float>();
        private readonly List<float> _inStorm = new List<float>();
        private Vector3 _stormSpot;

        private float _clock;
        private int _stage;
        private PlayerInputSource _input;

        private void Update()
        {
            // ReferenceEquals skips Unity's destroyed-object check, so the search runs only until
            // an input source is first found. The check below also covers one that has since been
            // destroyed.
            if (ReferenceEquals(_input, null))
            {
                _input = FindAnyObjectByType<PlayerInputSource>();
            }

            if (_input == null)
            {
                return;
            }

            SimCharacter player = _input.Character;
            float dt = Time.unscaledDeltaTime;
            _clock += dt;

            switch (_stage)
            {
                case 0:
                    // Aboard: wait for the flight to be under way, then for the jump.
                    if (_clock > 5f) _bus.Add(dt);
                    // Frames after the first 5 seconds are counted. After BusSeconds more, the
                    // stage advances: at once if the player has already left the ride, or by
                    // pressing Jump once the doors are open.
                    if (_clock > BusSeconds + 5f)
                    {
                        if (player.Motor.Mode != MoveMode.Riding)
                        {
                            _stage = 1;
                        }
                        else if (player.Vehicle != null && player.Vehicle.DoorsOpen(player.Match.Clock.Time))
                        {
                            _input.SimulatePress(CommandButtons.Jump);
                            _stage = 1;
                        }
                    }

                    break;
                case 1:
                    if (player.Motor.Mode != MoveMode.Riding)
                    {
                        Vector3 high = new Vector3(6f, 200f, -12f);
                        if (Physics.Raycast(high, Vector3.down, out RaycastHit hit, 400f,
                                            GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
                        {
                            high = hit.point + Vector3.up * 0.05f;
                        }

                        // The ground stop is entered once the player is off the bus, wherever they
                        // landed; the raycast puts them just above the surface at a fixed spot.
                        player.Teleport(high, GroundSeconds);
                        _input.SetLook(GroundSeconds, -5f);
                        _clock = 0f;
                        _stage = 2;
                    }

                    break;
                case 2:
                    // Ground first; then the storm wall, seen from 60 m off.
                    if (_clock > 3f) _ground.Add(dt);
                    if (_clock > GroundSeconds + 3f)
                    {
                        StormStage(player, -StormOffset, 90f);
                        _stage = 3;
                    }

                    break;
                case 3:
                    if (_clock > 3f) _wall.Add(dt);
                    if (_clock > StormSeconds + 3f)
                    {
                        StormStage(player, StormOffset, 270f);
                        _stage = 4;
                    }

                    break;
                case 4:
                    if (_clock > 3f) _inStorm.Add(dt);
                    if (_clock > StormSeconds + 3f)
                    {
                        Report();
                        _stage = 5;
                        // The stage is moved past 4 before quitting, so Report cannot run twice if
                        // Update is called again before the application exits.
                        Application.Quit();
                    }

                    break;
            }
        }

        private void StormStage(SimCharacter player, float offset, float yaw)
        {
            // The circle is forced once around where the player stands, and kept
            // still afterwards, so the wall stays in one place.
            if (player.Match.Storm is Squall.World.StormSystem storm && _stormSpot == Vector3.zero)
            {
                _stormSpot = player.Position;
                storm.ForceCircle(_stormSpot - Vector3.right * 340f, StormRadius);
            }

            // Offsets of -60 and +60 give spots 0 and 120 east of the stored position. With the
            // circle 340 west and radius 400, the wall is 60 east, so the first view is 60 inside
            // and the second 60 outside.
            Vector3 spot = _stormSpot + Vector3.right * (StormOffset + offset);
            if (Physics.Raycast(spot + Vector3.up * 400f, Vector3.down, out RaycastHit hit, 800f,
                                GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                spot.y = hit.point.y + 0.05f;
            }

            player.Teleport(spot, yaw);
            _input.SetLook(yaw, 3f);
            _clock = 0f;
        }

        private void Report()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Squall benchmark, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            text.AppendLine(Screen.width + " x " + Screen.height + ", " + (Screen.fullScreen ? "fullscreen" : "windowed")
                            + ", " + SystemInfo.graphicsDeviceName + ", " + SystemInfo.processorType);

            Line(text, "Bus, 100 aboard", _bus);
            Line(text, "Oakvale square", _ground);
            Line(text, "Storm wall, 60 m off", _wall);
            Line(text, "Inside the storm", _inStorm);

            string project = Path.GetDirectoryName(Application.dataPath) ?? ".";
            File.WriteAllText(Path.Combine(project, "benchmark.txt"), text.ToString());
        }

        private static void Line(StringBuilder text, string name, List<float> frames)
        {
            if (frames.Count == 0)
            {
                text.AppendLine(name + ": no frames");
                return;
            }

            List<float> sorted = new List<float>(frames);
            sorted.Sort();
            float total = 0f;
            foreach (float seconds in frames)
            {
                total += seconds;
            }

            // The averages come from total time, so frames / seconds. For example, 600 frames over
            // 10 s gives 60 fps.
            float fps = frames.Count / total;
            // The 1% low is the number of the slowest 1% of frames divided by their summed time,
            // with at least one frame. For 250 frames that is the 2 slowest.
            int slow = Mathf.Max(1, frames.Count / 100);
            float low = 0f;
            for (int i = sorted.Count - slow; i < sorted.Count; i++)
            {
                low += sorted[i];
            }

            text.AppendLine(name + ": " + fps.ToString("0") + " fps average, " + (slow / low).ToString("0")
                            + " fps 1% low, " + (sorted[sorted.Count - 1] * 1000f).ToString("0.0")
                            + " ms worst, " + frames.Count + " frames");
        }
    }
}
