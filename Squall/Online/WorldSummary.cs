/*
 * Builds one line of text describing live world state by scanning scene objects. It reports
 * available pickups and item totals, open and closed containers, building pieces with summed
 * health, and cars and wrecks. When a MatchFlow exists, it adds the stage, the alive count and any
 * active storm.
 */
using System;
using UnityEngine;
using Squall.Characters.Presentation;
using Squall.Simulation;

namespace Squall.Online
{
    public static class WorldSummary
    {
        public static string Of()
        {
            int pickups = 0, loose = 0, open = 0, closed = 0, cars = 0, wrecked = 0;
            // Each Find call searches loaded objects, so one summary costs four scene searches.
            foreach (var pickup in UnityEngine.Object.FindObjectsByType<Squall.Items.WorldPickup>())
                if (pickup.IsAvailable) { pickups++; loose += pickup.Stack.Count; }
            foreach (var container in UnityEngine.Object.FindObjectsByType<Squall.Items.LootContainer>())
                if (container.IsOpen) open++; else closed++;
            int pieces = 0, health = 0;
            // When there is no build system for the current match, pieces and health stay 0.
            var build = Squall.Building.BuildSystem.For(Squall.Simulation.MatchSimulation.Current);
            if (build != null)
                foreach (var piece in build.Pieces) { pieces++; health += piece.Health; }
            foreach (var car in UnityEngine.Object.FindObjectsByType<Squall.Vehicles.Car>())
            {
                cars++;
                if (car.Wrecked) wrecked++;
            }
            string match = "";
            var flow = UnityEngine.Object.FindAnyObjectByType<Squall.World.MatchFlow>();
            if (flow != null)
            {
                match = $", {flow.Stage} with {flow.AliveCount} alive";
                if (flow.Storm != null && flow.Storm.Active)
                    match += $", storm phase {flow.Storm.Phase} at ({flow.Storm.Center.x:0}, {flow.Storm.Center.z:0}) radius {flow.Storm.Radius:0}";
            }
            return $"{pickups} pickups ({loose} items), containers {open} open and {closed} closed, {pieces} pieces ({health} health), {cars} cars ({wrecked} wrecked){match}";
        }
    }
}
