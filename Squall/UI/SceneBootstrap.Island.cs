/*
 * Builds the battle royale scene. It makes a match root with supply drops, then a flow object that
 * holds the bus, the storm and the match flow. An inactive world follows with terrain, loot at
 * each island place, a car, a zipline, a chairlift, the player and five bots. Everything is
 * configured while inactive and switched on in three Activate calls at the end. The helpers below
 * build containers, the car's view and the supply drop crate, which is made once and kept in
 * _supplyDrop.
 */
using Squall.AI;
using Squall.Characters;
using Squall.Core;
using Squall.Input;
using Squall.Items;
using Squall.Items.Presentation;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Vehicles.Presentation;
using Squall.World;
using Squall.World.Presentation;
using UnityEngine;

namespace Squall.UI
{
    // The battle royale: flat ground of the island's size, loot at its places, a car, a zipline,
    // a chairlift and water by the centre, the player and five bots; the bus, weather and ambience shown.
    public static partial class SceneBootstrap
    {
        /// <summary>
        /// The cached supply drop crate. Unity's bool test on it is false once the object is
        /// destroyed, so a later call rebuilds it.
        /// </summary>
        private static SupplyDrop _supplyDrop;

        static partial void BuildIsland()
        {
            Common();
            IslandLayout layout = DefaultAssets.Island;
            // Size is the full width, so the island spans -half to half around the origin.
            float half = layout.Size * 0.5f;
            MatchSimulation match = MatchRoot();
            // The crate is built here, before the world, under the Prefabs() root rather than
            // under World.
            match.gameObject.AddComponent<SupplyDropSystem>().Configure(SupplyDropPrefab(), DefaultAssets.Storm.SupplyDropsPerPhase);

            GameObject flowObject = Inactive("MatchFlow");
            FlyingBus bus = flowObject.AddComponent<FlyingBus>();
            bus.Configure(half);
            StormSystem storm = flowObject.AddComponent<StormSystem>();
            storm.Configure(DefaultAssets.Storm);
            // The flow gets the bus and storm that live on its own object, so all three wake
            // together.
            MatchFlow flow = flowObject.AddComponent<MatchFlow>();
            flow.Configure(bus, storm);
            StormWeather(storm);

            Transform world = Inactive("World").transform;
            // The ground runs on past the island as far as the bus flies, so no drop falls off the world.
            float reach = half * 1.7f;
            // Placed at -reach so that the square, 2·reach wide, is centred on the origin. A Size
            // of 1000 gives half 500, reach 850 and a 1700 m square.
            Terrain ground = Put<Terrain>("Terrain", new Vector3(-reach, 0f, -reach), world);
            ground.terrainData = new TerrainData { size = new Vector3(2f * reach, layout.MaxHeight, 2f * reach) };
            ground.gameObject.AddComponent<TerrainCollider>();
            ground.gameObject.AddComponent<TreeRenderer>();
            Put<BoxCollider>("Tree", new Vector3(10f, 4f, -25f), world).size = new Vector3(1f, 8f, 1f);
            Put<BoxCollider>("Rock", new Vector3(-10f, 1f, -25f), world).size = new Vector3(3f, 2f, 3f);
            Water("Pond", new Vector3(-40f, 1f, -40f), new Vector3(20f, 2f, 20f), world);
            Weather(world);
            // Each of the four ambience slots gets its own silent set in the Ambience category.
            Put<AmbiencePlayer>("Ambience", Vector3.zero, world).Configure(null, DefaultAssets.Sound(SoundCategory.Ambience),
                DefaultAssets.Sound(SoundCategory.Ambience), DefaultAssets.Sound(SoundCategory.Ambience), DefaultAssets.Sound(SoundCategory.Ambience));
            BusView busView = Put<BusView>("Bus", Vector3.zero, world);
            // The model is made inactive so nothing on it wakes before BusView is configured with
            // the engine loop. It is switched on afterwards but still waits on the inactive World
            // root.
            GameObject busModel = Inactive("Model", busView.transform);
            busView.Configure(bus, System.Array.Empty<Transform>(), Loop("Engine", busModel.transform, 1f));
            busModel.SetActive(true);

            var places = new Vector3[layout.Locations.Length];
            for (int i = 0; i < places.Length; i++)
            {
                // Center's y becomes world z. Old Sawmill at (-400, 300) puts its chest at (-394,
                // 0, 308) and its ammo box at (-406, 0, 308).
                Vector3 at = places[i] = new Vector3(layout.Locations[i].Center.x, 0f, layout.Locations[i].Center.y);
                Container(ContainerKind.Chest, at + new Vector3(6f, 0f, 8f), world);
                Container(ContainerKind.AmmoBox, at + new Vector3(-6f, 0f, 8f), world);
                // Three floor spots 4 m apart at x offsets -4, 0 and 4, 6 m to the south of each
                // centre, each drawing from the Floor table.
                for (int spot = 0; spot < 3; spot++)
                    Put<FloorLootSpot>("FloorLoot", at + new Vector3(spot * 4f - 4f, 0f, -6f), world).Configure(DefaultAssets.Floor, 1f);
            }

            Car car = Put<Car>("Car", new Vector3(20f, 0f, 0f), world);
            car.Configure(DefaultAssets.Car);
            CarModel(car);
            Put<FuelStation>("FuelStation", new Vector3(24f, 0f, 4f), world);
            Zipline line = Put<Zipline>("Zipline", new Vector3(-20f, 0f, 50f), world);
            ZiplineStation start = Put<ZiplineStation>("ZiplineStart", new Vector3(-20f, 0f, 20f), world);
            ZiplineStation end = Put<ZiplineStation>("ZiplineEnd", new Vector3(-20f, 0f, 80f), world);
            // The cable runs from y 5 over the start station at z 20 down to y 4 over the end at z
            // 80. Only the start station is given true.
            line.Configure(new Vector3(-20f, 5f, 20f), new Vector3(-20f, 4f, 80f), 1f, 20f, start, end);
            start.Configure(line, true);
            end.Configure(line, false);
            line.gameObject.AddComponent<ZiplineView>().Configure(line, new Material((Shader)null));
            Chairlift lift = Put<Chairlift>("Chairlift", new Vector3(40f, 0f, 40f), world);
            Vector3 foot = new Vector3(40f, 3.1f, 40f);
            // The four points trace a loop 4 m wide and 60 m long at the lift's foot height, 128 m
            // around (60 + 4 + 60 + 4).
            lift.Configure(new[] { foot + new Vector3(-2f, 0f, 0f), foot + new Vector3(-2f, 0f, 60f), foot + new Vector3(2f, 0f, 60f), foot + new Vector3(2f, 0f, 0f) },
                new[] { 59f }, 4f);
            Vector3[] seats = { new Vector3(-0.62f, -3.06f, 0.15f), new Vector3(-0.02f, -3.06f, 0.15f) };
            // Offsets of 0, 32, 64 and 96 split that 128 m loop into equal quarters. Every chair
            // gets the same two seat offsets.
            for (int i = 0; i < 4; i++) Put<ChairliftChair>("Chair", foot, lift.transform).Configure(lift, i * 32f, seats);
            // The true makes the search include inactive objects, so the chairs under the
            // still-inactive World are found.
            lift.gameObject.AddComponent<ChairliftView>().Configure(lift.GetComponentsInChildren<ChairliftChair>(true));

            PlayerInputSource input = Player(new Vector3(0f, 0f, -10f), 0f);
            SimCharacter player = input.GetComponent<SimCharacter>();
            // Five bots stand 4 m apart from x -8 to 8 on z -16, behind the player at z -10. They
            // alternate bodies and the average and sharp profiles.
            var bots = new Component[5];
            for (int i = 0; i < bots.Length; i++)
                bots[i] = Bot("Bot " + (i + 1), new Vector3(i * 4f - 8f, 0f, -16f), 0f, BodyNames[i % BodyNames.Length], DefaultAssets.Bots[i % 2]);
            // The director gets the same place centres the loot was laid around.
            match.gameObject.AddComponent<BotDirector>().Configure(player, places);
            SurfaceEffects steps = Footsteps(player);
            PlayerCameraRig rig = MainCamera(input);
            GameObject hud = HudBuilder.Build(player, rig, flow);

            // The match, flow, world and player wake first, then the bots, then the player's
            // footsteps, camera and HUD.
            Activate(match, flow, world, input);
            Activate(bots);
            Activate(steps, rig, hud.transform);
        }

        /// <summary>A chest, ammo box or supply drop with the default tables, and its view: a lid, and a chest's glow and hum.</summary>
        private static LootContainer Container(ContainerKind kind, Vector3 position, Transform parent)
        {
            LootContainer container = Put<LootContainer>(kind.ToString(), position, parent);
            // Only a supply drop gets the guaranteed Medkit and Shield Potion. Chests and ammo
            // boxes pass null and draw from the three tables alone.
            container.Configure(kind, 1f, DefaultAssets.Weapons, DefaultAssets.Supplies, DefaultAssets.AmmoLoot, kind != ContainerKind.SupplyDrop ? null : new[]
            {
                new LootContainer.Guaranteed { Item = DefaultAssets.Medkit, Count = 1 },
                new LootContainer.Guaranteed { Item = DefaultAssets.ShieldPotion, Count = 1 },
            });
            Transform lid = Child("Lid", container.transform, new Vector3(0f, 0.8f, -0.4f));
            Light glow = null;
            AudioSource hum = null;
            // Only chests get a glow light 1 m above them and a humming loop. Other kinds pass
            // null for both.
            if (kind == ContainerKind.Chest)
            {
                glow = Put<Light>("Glow", position + Vector3.up, container.transform);
                hum = Loop("Hum", container.transform, 1f);
            }
            container.gameObject.AddComponent<ContainerView>().Configure(lid, glow, hum, DefaultAssets.Sound(), -105f);
            return container;
        }

        /// <summary>The car's view on a blank model with one material and a seat anchor per seat, silent sounds, blank wreck materials.</summary>
        private static void CarModel(Car car)
        {
            GameObject model = Inactive("Model", car.transform);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            // One anchor for each seat in the car's settings, placed at that seat's position under
            // the model.
            var seats = new Transform[car.Settings.Seats.Length];
            for (int i = 0; i < seats.Length; i++) seats[i] = Child("Seat " + i, model.transform, car.Settings.Seats[i]);
            model.SetActive(true);
            car.gameObject.AddComponent<CarView>().Configure(car, model.transform, System.Array.Empty<Transform>(), seats, DefaultAssets.Sound(),
                DefaultAssets.Sound(), DefaultAssets.Sound(), new Material((Shader)null), null, null, DefaultAssets.Sound(),
                new Material((Shader)null), new Material((Shader)null));
        }

        /// <summary>The supply drop: a container under a balloon, with a beacon and smoke.</summary>
        private static SupplyDrop SupplyDropPrefab()
        {
            // Returns the cached crate unless it was never built or has since been destroyed.
            if (_supplyDrop) return _supplyDrop;
            GameObject crate = Container(ContainerKind.SupplyDrop, Vector3.zero, Prefabs()).gameObject;
            _supplyDrop = crate.AddComponent<SupplyDrop>();
            // The balloon anchor sits 6 m above the crate, and the beacon light 1.5 m up.
            Transform balloon = Child("Balloon", crate.transform, new Vector3(0f, 6f, 0f));
            crate.AddComponent<SupplyDropView>().Configure(balloon, new Material((Shader)null),
                Put<Light>("Beacon", Vector3.up * 1.5f, crate.transform), DefaultAssets.Sound());
            return _supplyDrop;
        }
    }
}
