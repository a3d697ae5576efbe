/*
 * Runs the simulation for a cooperative game: players carry cargo out of a house with several
 * floors and into a truck while a monster patrols, chases, and drags captured players to a
 * basement cell. Step is the per-tick entry point. It advances timers and the raid cycle, turns
 * each player's press counters into actions, and moves players. StepCargo then drags held items
 * and delivers them, StepMonster runs the monster's state machine, and the win and defeat checks
 * run last. All state lives in the public fields and lists and is changed in place, and Blocked is
 * the one collision query used by movement, sight lines and path search. Start must run first, and
 * it rebuilds the house; floors -1 to 2 are the house, and floor 100 + closet id means inside that
 * closet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Ixvolin
{
    public class World
    {
        /// <summary>
        /// Speeds are in distance per second, because every movement step multiplies them by the
        /// tick's dt.
        /// </summary>
        public const float Width = 1440, Height = 850, PlayerSpeed = 180f, PatrolSpeed = 90f, ChaseSpeed = 198f, RageSpeed = 360f, RaidSpeed = 540f;
        public const double RoundSeconds = 30 * 60;
        /// <summary>
        /// Phase moves through "lobby", "playing" and "results". Step only simulates during
        /// "playing", and Start only runs from "lobby" or "results".
        /// </summary>
        public string Phase = "lobby", Announcement = "", Pause = "", Event = "", Outcome = "";
        public bool Solo, Won;
        /// <summary>
        /// Target is set by BuildHouse to 85% of the spawned cargo, rounded up, and reaching it in
        /// TotalDelivered wins the round.
        /// </summary>
        public int Round, Map, Money, TeamDamage, TotalDelivered, JobDelivered, Job = 1, Target;
        public int InitialCargo = 24, EventKind;
        public double Elapsed;
        public double Remaining = RoundSeconds;
        /// <summary>
        /// The raid cycle has three stages: RaidIn counts down to a 7-second RaidWarning, which
        /// then starts RaidRemaining. The Noise fields describe the latest noise, which lives 3
        /// seconds; NoiseSerial rises by one for each noise.
        /// </summary>
        public float RaidIn = 150f, BannerTime, RaidRemaining, RaidWarning, NoiseX, NoiseY, NoiseLife, EventRemaining;
        public int NoiseFloor, NoiseSerial;
        public List<Player> Players = new List<Player>();
        public List<Cargo> Items = new List<Cargo>();
        public List<Wall> Walls = new List<Wall>();
        public List<Door> Doors = new List<Door>();
        public List<Closet> Closets = new List<Closet>();
        public List<Spark> Sparks = new List<Spark>();
        public List<Hazard> Hazards = new List<Hazard>();
        public Monster Beast = new Monster();
        [ScriptIgnore] public Random Rng = new Random();
        /// <summary>
        /// Holds the monster's current waypoints, consumed from the front by MoveMonster. It is
        /// cleared whenever the monster's goal changes, so the next move replans.
        /// </summary>
        [ScriptIgnore] private List<NavPoint> path = new List<NavPoint>();
        public static string[] MapNames = { "AZ ÉJFÉLI KÚRIA" }, ItemNames = { "Doboz", "Kanapé", "Zongora", "Hűtő", "Váza", "Szobor" };

        public static string FloorName(int f)
        {
            // Floors of 100 and above are closet interiors, -1 is the basement and 0 is the ground
            // floor; for example, 2 gives "2. EMELET".
            return f >= 100 ? "SZEKRÉNY BELSEJE" : f == -1 ? "PINCE" : f == 0 ? "FÖLDSZINT" : f + ". EMELET";
        }

        public World CopyForRender()
        {
            // MemberwiseClone is shallow, so Walls, Doors, Closets, Sparks and Hazards stay the
            // same list objects as the live world. Only Players, Items and Beast are replaced with
            // copies built from each element's Copy().
            var copy = (World)MemberwiseClone();
            copy.Players = Players.Select(p => p.Copy()).ToList();
            copy.Items = Items.Select(c => c.Copy()).ToList();
            copy.Beast = Beast.Copy();
            return copy;
        }

        public Player AddPlayer(string id, string name)
        {
            // The table is capped at four players. With at most three players holding distinct
            // colors, at least one of 0–3 is free for First to find.
            if (this.Players.Count >= 4) return null;
            // Spawn points step 47 units east per existing player; for example, the third player
            // (count 2) starts at (734, 760).
            var p = new Player { Id = id, Name = name, Color = Enumerable.Range(0, 4).First(c => !this.Players.Any(a => a.Color == c)), X = 640 + this.Players.Count * 47, Y = 760 };
            this.Players.Add(p);
            return p;
        }

        public bool Start()
        {
            // Because && binds tighter than ||, this refuses when too few players are connected
            // (one solo, two otherwise) or when the phase is neither lobby nor results.
            if (this.Players.Count(p => p.Connected) < (this.Solo ? 1 : 2) || this.Phase != "lobby" && this.Phase != "results") return false;
            this.Round++;
            this.Phase = "playing"; this.Money = this.TeamDamage = this.TotalDelivered = this.JobDelivered = 0; this.Elapsed = 0; this.Remaining = World.RoundSeconds; this.Outcome = ""; this.RaidRemaining = this.RaidWarning = 0;
            // The first raid warning comes 140–185 seconds into the round.
            this.RaidIn = 140 + (float)this.Rng.NextDouble() * 45;
            this.BuildHouse();
            // Setting each Last* field equal to its press counter discards presses made before the
            // round, so they do not fire on the first Step. Spawn X comes from Color, so positions
            // stay stable between rounds.
            foreach (var p in this.Players) { p.Floor = 0; p.X = 640 + p.Color * 47; p.Y = 760; p.Held = p.HideId = p.OpeningDoor = -1; p.Hidden = p.Prisoner = p.Carried = p.StairLatch = false; p.Flashlight = true; p.VX = p.VY = p.RescueProgress = 0; p.Grace = 3; p.Delivered = p.Damage = p.Dashes = p.Rescues = p.Falls = 0; p.LastGrab = p.GrabCount; p.LastBoost = p.BoostCount; p.LastGlue = p.GlueCount; p.LastFast = p.FastCount; p.LastFlash = p.FlashCount; }
            // Target was just recomputed by BuildHouse.
            this.Won = false; this.Announce("Egy ház. Három szint. Vigyetek ki legalább " + this.Target + " bútort!"); return true;
        }

        /// <summary>
        /// Rebuilds only the house, cargo and monster; money, round counters and players are left
        /// as they are.
        /// </summary>
        public void NewJob() { this.BuildHouse(); }

        /// <summary>
        /// Splits a horizontal wall, 16 units thick, into two segments around a gap centered on
        /// center, and places a door in the gap. For example, (111, 315, 305, 262, 120) gives a
        /// wall over 111–202, a door over 202–322 and a wall over 322–416.
        /// </summary>
        private void HWall(int f, float x, float y, float length, float center, float gap)
        {
            this.Walls.Add(new Wall(x, y, center - gap / 2 - x, 16, f));
            this.Walls.Add(new Wall(center + gap / 2, y, x + length - center - gap / 2, 16, f));
            // Door ids equal their list index because BuildHouse clears Doors before any wall is
            // added.
            this.Doors.Add(new Door { Id = this.Doors.Count, Floor = f, X = center - gap / 2, Y = y, W = gap, H = 16 });
        }

        /// <summary>
        /// Same as HWall but vertical: the gap runs along y, and the door is 16 wide and gap tall.
        /// </summary>
        private void VWall(int f, float x, float y, float length, float center, float gap)
        {
            this.Walls.Add(new Wall(x, y, 16, center - gap / 2 - y, f));
            this.Walls.Add(new Wall(x, center + gap / 2, 16, y + length - center - gap / 2, f));
            this.Doors.Add(new Door { Id = this.Doors.Count, Floor = f, X = x, Y = center - gap / 2, W = 16, H = gap });
        }

        public void BuildHouse()
        {
            this.Walls.Clear(); this.Doors.Clear(); this.Closets.Clear(); this.Items.Clear(); this.Sparks.Clear(); this.Hazards.Clear();
            // A fresh Monster has TargetX 0, which makes StepMonster call PickPatrol on its first
            // tick.
            this.path.Clear(); this.Beast = new Monster();
            for (int f = -1; f <= 2; f++)
            {
                // Exterior perimeter. The only open lane is the ground-floor entrance toward the truck.
                this.Walls.Add(new Wall(95, 90, 1010, 16, f)); this.Walls.Add(new Wall(95, 90, 16, 615, f)); this.Walls.Add(new Wall(1089, 90, 16, 615, f));
                // Only the ground floor's south wall has an opening: a 155-wide doorway centered
                // at x 670 that leads out to the yard and the truck.
                if (f == 0) this.HWall(f, 95, 689, 1010, 670, 155); else this.Walls.Add(new Wall(95, 689, 1010, 16, f));
                if (f >= 0)
                {
                    // Two east–west walls at y 315 and 465 each get three doors. Together with the
                    // vertical walls below, they split each upper floor into three rooms on the
                    // north side, three on the south side, and a corridor between them.
                    this.HWall(f, 111, 315, 305, 262, 120); this.HWall(f, 432, 315, 313, 590, 120); this.HWall(f, 761, 315, 328, 917, 120);
                    this.HWall(f, 111, 465, 305, 262, 120); this.HWall(f, 432, 465, 313, 590, 120); this.HWall(f, 761, 465, 328, 917, 120);
                    this.VWall(f, 416, 106, 209, 210, 95); this.VWall(f, 745, 106, 209, 210, 95);
                    this.VWall(f, 416, 481, 208, 577, 95); this.VWall(f, 745, 481, 208, 577, 95);
                    // The first three closets sit against the north wall and face +1, so they are
                    // entered from below; the last three face -1.
                    float[,] closets = { { 165, 131 }, { 665, 131 }, { 1030, 131 }, { 164, 664 }, { 520, 664 }, { 1030, 664 } };
                    for (int i = 0; i < 6; i++) this.Closets.Add(new Closet { Id = this.Closets.Count, Floor = f, X = closets[i, 0], Y = closets[i, 1], Facing = i < 3 ? 1 : -1 });
                    // Eight spawn points per floor on floors 0–2 give 24 items, which matches the
                    // InitialCargo default. That makes Target ceil(24 × 0.85) = ceil(20.4) = 21.
                    float[,] spawns = { { 287, 205 }, { 557, 195 }, { 903, 210 }, { 260, 570 }, { 555, 580 }, { 913, 570 }, { 347, 638 }, { 835, 634 } };
                    int[] itemKinds = { 0, 2, 4, 1, 3, 0, 0, 0 };
                    // The id encodes floor and slot, so slot 2 on floor 1 is 102. Outside solo
                    // mode, kinds 1 and 2 need two carriers. Value, width and height are looked up
                    // by kind.
                    for (int n = 0; n < 8; n++) { int kind = itemKinds[n]; this.Items.Add(new Cargo { Id = f * 100 + n, Kind = kind, Floor = f, X = spawns[n, 0], Y = spawns[n, 1], Need = this.Solo ? 1 : kind == 1 || kind == 2 ? 2 : 1, Value = new[] { 120, 460, 700, 350, 260, 1500 }[kind], W = new[] { 36f, 112, 88, 46, 30, 100 }[kind], H = new[] { 36f, 46, 60, 58, 30, 96 }[kind] }); }
                }
                else
                {
                    this.VWall(f, 550, 106, 230, 228, 110);
                    // Basement layout: a vertical wall in the north half and a long east–west wall
                    // with a single door at x 790.
                    this.HWall(f, 111, 430, 978, 790, 120);
                    // Basement cell where captured players are held.
                    this.Walls.Add(new Wall(145, 485, 300, 14, f)); this.Walls.Add(new Wall(145, 485, 14, 170, f)); this.Walls.Add(new Wall(145, 641, 300, 14, f));
                    // The cell's east wall leaves a gap between y 550 and 615. The monster drops
                    // its victim just outside this gap at (483, 580), and prisoners are then
                    // placed inside at x 385.
                    this.Walls.Add(new Wall(431, 485, 14, 65, f)); this.Walls.Add(new Wall(431, 615, 14, 40, f));
                    this.Closets.Add(new Closet { Id = this.Closets.Count, Floor = f, X = 830, Y = 131, Facing = 1 }); this.Closets.Add(new Closet { Id = this.Closets.Count, Floor = f, X = 1018, Y = 664, Facing = -1 });
                }
            }
            // Target uses the actual item count, so changes to the spawn table also change the
            // goal.
            this.InitialCargo = this.Items.Count; this.Target = (int)Math.Ceiling(this.InitialCargo * 0.85); this.Job = 1;
        }

        /// <summary>
        /// The banner shows for 5 seconds; Step counts BannerTime down.
        /// </summary>
        public void Announce(string text) { this.Announcement = text; this.BannerTime = 5; }
        public void Pop(float x, float y, string text, int color, int floor = 0)
        {
            // Sparks live 2 seconds and drift up 14 units per second in Step. Once there are more
            // than 30, the oldest is dropped.
            this.Sparks.Add(new Spark { X = x, Y = y, Text = text, Color = color, Floor = floor, Life = 2 }); if (this.Sparks.Count > 30) this.Sparks.RemoveAt(0);
        }

        public static float Clamp(float n, float a, float b) { return Math.Max(a, Math.Min(b, n)); }
        public static float Dist(float x, float y, float a, float b) { float u = x - a, v = y - b; return (float)Math.Sqrt(u * u + v * v); }
        /// <summary>
        /// True inside the house's outer walls, which are the same bounds that confine the monster
        /// in Blocked.
        /// </summary>
        public static bool Inside(float x, float y) { return x > 112 && x < 1088 && y > 108 && y < 688; }
        public static bool InTruck(float x, float y) { return x > 1170 && x < 1345 && y > 360 && y < 590; }
        /// <summary>
        /// Tests the square of half-size r around the point against the rectangle, not a true
        /// circle, so corners count as overlapping slightly early.
        /// </summary>
        private static bool Overlap(float x, float y, float r, float a, float b, float w, float h) { return x + r > a && x - r < a + w && y + r > b && y - r < b + h; }

        /// <summary>
        /// Answers whether a body of radius r at this point hits the outer bounds, a wall, a closed
        /// door or a closet. ignoreDoors serves the path grid, and monster keeps the monster inside
        /// the house even on the ground floor.
        /// </summary>
        public bool Blocked(float x, float y, float r, int floor = 0, bool ignoreDoors = false, bool monster = false)
        {
            // A closet interior has no wall objects; it is only the rectangle 465–975 by 280–647.
            if (floor >= 100) return x < 465 + r || x > 975 - r || y < 280 + r || y > 647 - r;
            // Players on the ground floor can leave the house into the yard, where the truck is.
            // Everyone else is held inside the outer walls.
            if (monster || floor != 0) { if (x < 112 + r || x > 1088 - r || y < 108 + r || y > 688 - r) return true; }
            else if (x < 35 + r || x > 1405 - r || y < 40 + r || y > 815 - r) return true;
            foreach (var w in this.Walls) if (w.Floor == floor && Overlap(x, y, r, w.X, w.Y, w.W, w.H)) return true;
            if (!ignoreDoors) foreach (var d in this.Doors) if (d.Floor == floor && !d.Open && Overlap(x, y, r, d.X, d.Y, d.W, d.H)) return true;
            // Each closet blocks as a 62 × 50 box centered on its position.
            foreach (var c in this.Closets.Where(c => c.Floor == floor)) if (Overlap(x, y, r, c.X - 31, c.Y - 25, 62, 50)) return true;
            return false;
        }

        /// <summary>
        /// Samples a 3 × 3 grid of points on the item's rotated rectangle, each with radius 3. The
        /// grid reaches 90% of the half-extents; for a sofa 112 wide, the end points sit 50.4 units
        /// from the center along its angle.
        /// </summary>
        public bool CargoBlocked(Cargo c, float x, float y, float angle)
        {
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            for (int sx = -1; sx <= 1; sx++) for (int sy = -1; sy <= 1; sy++)
            {
                float px = x + sx * c.W * 0.45f * cos - sy * c.H * 0.45f * sin;
                float py = y + sx * c.W * 0.45f * sin + sy * c.H * 0.45f * cos;
                if (this.Blocked(px, py, 3, c.Floor, false, false)) return true;
            }
            return false;
        }

        public bool ClearSight(float ax, float ay, float bx, float by, int floor)
        {
            // Samples about every 7 units and skips both endpoints. A 70-unit line gives 10 steps
            // and checks points 1–9; identical points give 1 step and no checks, so they count as
            // clear. Closed doors block sight.
            float distance = World.Dist(ax, ay, bx, by); int steps = Math.Max(1, (int)Math.Ceiling(distance / 7));
            for (int i = 1; i < steps; i++) if (this.Blocked(ax + (bx - ax) * i / steps, ay + (by - ay) * i / steps, 1, floor, false, false)) return false;
            return true;
        }

        public Door NearDoor(Player p)
        {
            // Picks the closest door on the player's floor whose rectangle lies within 62 units,
            // measured to the nearest edge point, so standing in the doorway counts as distance 0.
            return this.Doors.Where(d => d.Floor == p.Floor).OrderBy(d => World.DoorDistance(p, d)).FirstOrDefault(d => World.DoorDistance(p, d) < 62);
        }
        private static float DoorDistance(Player p, Door d) { return World.Dist(p.X, p.Y, World.Clamp(p.X, d.X, d.X + d.W), World.Clamp(p.Y, d.Y, d.Y + d.H)); }

        /// <summary>
        /// The player must be within 82, more than 25 units out on the facing side, and have a
        /// clear line to a point 42 in front of the closet. That target point is used because the
        /// closet's own box blocks the line to its center. For example, a Facing 1 closet at y 131
        /// needs p.Y above 156.
        /// </summary>
        public bool AtClosetFront(Player p, Closet c) { return c.Floor == p.Floor && World.Dist(p.X, p.Y, c.X, c.Y) < 82 && (p.Y - c.Y) * c.Facing > 25 && this.ClearSight(p.X, p.Y, c.X, c.Y + c.Facing * 42, p.Floor); }
        public Closet NearCloset(Player p) { return this.Closets.FirstOrDefault(c => this.AtClosetFront(p, c)); }

        /// <summary>
        /// Toggles hiding. Leaving a closet is only allowed near its exit point (720, 618) and
        /// returns the player to where they entered. Leaving always costs a 0.15 s stun. Entering
        /// picks the first intact sofa (kind 1) in list order within 88 units.
        /// </summary>
        public bool Hide(Player p)
        {
            if (p.Carried || p.Prisoner) return false;
            if (p.Hidden)
            {
                if (p.Floor >= 100)
                {
                    if (World.Dist(p.X, p.Y, 720, 618) > 105) return false;
                    p.Floor = p.ReturnFloor; p.X = p.ReturnX; p.Y = p.ReturnY;
                }
                p.Hidden = false; p.HideId = -1; p.Stun = 0.15f; return true;
            }
            Cargo sofa = this.Items.Where(c => c.Kind == 1 && !c.Delivered && !c.Broken && c.Floor == p.Floor).FirstOrDefault(c => World.Dist(p.X, p.Y, c.X, c.Y) < 88);
            if (sofa == null) { this.Pop(p.X, p.Y, "Nincs itt kanapé.", p.Color, p.Floor); return false; }
            // The player snaps onto the sofa and drops what they held; each tick, Step keeps them
            // on the sofa's position.
            p.Held = -1; p.Hidden = true; p.HideId = sofa.Id; p.X = sofa.X; p.Y = sofa.Y + 8; p.OpeningDoor = -1;
            this.CancelChase(p); return true;
        }

        public bool EnterCloset(Player p, Closet c)
        {
            if (p.Prisoner || p.Carried || !this.AtClosetFront(p, c)) return false;
            // Each closet id maps to a unique interior floor, 100 + id, so this counts only the
            // players inside this closet. Ids are unique across floors because they are assigned
            // from the running closet count.
            int occupants = this.Players.Count(a => a.Hidden && a.Floor == 100 + c.Id);
            if (occupants >= 2) { this.Pop(c.X, c.Y, "Tele! 2 / 2", 4, c.Floor); return false; }
            p.Held = -1; p.ReturnX = p.X; p.ReturnY = p.Y; p.ReturnFloor = p.Floor; p.Floor = 100 + c.Id;
            // The first occupant stands at x 630 and the second at 760 inside the closet room.
            p.X = 630 + occupants * 130; p.Y = 565; p.Hidden = true; p.HideId = c.Id; p.OpeningDoor = -1; p.VX = p.VY = 0;
            this.CancelChase(p); return true;
        }

        /// <summary>
        /// Only drops the chase if the monster was targeting this player; the monster then returns
        /// to patrol toward a new point.
        /// </summary>
        private void CancelChase(Player p) { if (this.Beast.TargetId == p.Id) { this.Beast.TargetId = ""; this.Beast.State = "patrol"; this.Beast.SearchTime = 0; this.PickPatrol(); } }

        /// <summary>
        /// Resolves one press in priority order: leave hiding; drop the held item; enter a closet;
        /// close or start opening a door; grab. A fast press skips dropping, closets and grabbing,
        /// so it only works doors.
        /// </summary>
        public void Interact(Player p, bool fast)
        {
            if (p.Carried || p.Prisoner) return;
            if (p.Hidden) { if (p.Floor < 100) this.Hide(p); else if (World.Dist(p.X, p.Y, 720, 618) < 105) this.Hide(p); return; }
            Door near = this.NearDoor(p);
            // A holder standing by a closed door is not made to drop here; the press falls through
            // and starts opening that door instead.
            if (p.Held != -1 && !fast) { if (near == null || near.Open) { p.Held = -1; return; } }
            Closet c = this.NearCloset(p);
            if (c != null && !fast) { this.EnterCloset(p, c); return; }
            Door d = this.NearDoor(p);
            // An open door only closes when no player (radius 19) and no live item (radius 0.6 of
            // its larger side) overlaps the doorway. Closing resets progress.
            if (d != null) { if (d.Open) { if (!this.Players.Any(a => a.Floor == d.Floor && World.Overlap(a.X, a.Y, 19, d.X, d.Y, d.W, d.H)) && !this.Items.Any(c2 => !c2.Delivered && !c2.Broken && c2.Floor == d.Floor && World.Overlap(c2.X, c2.Y, Math.Max(c2.W, c2.H) * 0.6f, d.X, d.Y, d.W, d.H))) { d.Open = false; d.Progress = 0; } } else this.BeginDoor(p, d, fast); return; }
            if (!fast) this.Grab(p);
        }

        /// <summary>
        /// Only records who is opening the door and whether the press was fast; Step advances
        /// DoorProgress each tick and completes it.
        /// </summary>
        public void BeginDoor(Player p, Door d, bool fast) { if (d.Open || d.Floor != p.Floor || World.DoorDistance(p, d) > 65) return; p.OpeningDoor = d.Id; p.DoorProgress = 0; d.Operator = p.Id; d.Fast = fast; d.Progress = 0; }
        public bool CompleteDoor(Door d, bool fast, double roll)
        {
            d.Open = true; d.Progress = 1; d.Operator = "";
            // roll comes from Rng.NextDouble, in [0, 1). A fast opening is noisy half the time and
            // a normal one 5% of the time. The door ends open either way; broke only signals that
            // noise was made.
            bool broke = roll < (fast ? 0.5 : 0.05);
            if (broke) this.MakeNoise(d.X + d.W / 2, d.Y + d.H / 2, d.Floor, false);
            return broke;
        }

        public void Grab(Player p)
        {
            if (p.Hidden || p.Carried || p.Prisoner) return;
            if (p.Held != -1) { p.Held = -1; return; }
            // Candidates are live items on the player's floor with fewer holders than Need. The
            // nearest one in reach (half its larger side + 48, e.g. 44 + 48 = 92 for a piano) with
            // clear sight is taken.
            var c = this.Items.Where(a => !a.Delivered && !a.Broken && a.Floor == p.Floor && this.Players.Count(b => b.Held == a.Id) < a.Need).OrderBy(a => World.Dist(p.X, p.Y, a.X, a.Y)).FirstOrDefault(a => World.Dist(p.X, p.Y, a.X, a.Y) < Math.Max(a.W, a.H) * 0.5f + 48 && this.ClearSight(p.X, p.Y, a.X, a.Y, p.Floor));
            // A two-person item still waiting for its second holder gets a different pop-up text.
            if (c != null) { p.Held = c.Id; this.Pop(c.X, c.Y, c.Need == 2 && this.Players.Count(a => a.Held == c.Id) < 2 ? "Ketten kellünk!" : "Megvan", p.Color, p.Floor); }
        }

        public void Impact(Cargo c)
        {
            // HitCooldown limits hits to one per second per item, which StepCargo counts down.
            if (c.Broken || c.Delivered || c.HitCooldown > 0) return;
            c.HitCooldown = 1;
            if (c.Kind == 4)
            {
                // A vase (kind 4) breaks outright. Its holders let go, and a vase noise sets the
                // monster's Rage to 30 seconds.
                c.Broken = true; c.Health = 0;
                foreach (var p in this.Players.Where(p => p.Held == c.Id)) p.Held = -1;
                this.MakeNoise(c.X, c.Y, c.Floor, true); this.Pop(c.X, c.Y, "CSÖRÖMP!", 4, c.Floor);
                this.Announce("VÁZATÖRÉS! A szörny 30 másodpercig kétszeres sebességű.");
            }
            else
            {
                // Other items lose 4 health but never fall below 20, so a battered delivery still
                // pays 20% of its value. TeamDamage and each holder's Damage rise by 4 even once
                // the floor is reached.
                c.Health = Math.Max(20, c.Health - 4); this.TeamDamage += 4;
                foreach (var p in this.Players.Where(p => p.Held == c.Id)) p.Damage += 4;
                this.MakeNoise(c.X, c.Y, c.Floor, false); this.Pop(c.X, c.Y, "KOPP!", 4, c.Floor);
            }
        }

        public void Finish()
        {
            // Only ends the round while playing and once the delivered count reaches Target.
            if (this.Phase != "playing" || this.TotalDelivered < this.Target) return;
            this.Won = true; this.Phase = "results"; this.Outcome = "A bútorok legalább 85%-át megmentettétek!";
            foreach (var p in this.Players) { p.Held = -1; p.Buttons = 0; }
            this.Announce("A KÖLTÖZÉS KÉSZ!");
        }

        public bool CheckDefeat()
        {
            var online = this.Players.Where(p => p.Connected).ToList();
            // Defeat needs at least one connected player and every connected player carried or
            // imprisoned. With nobody connected, Step pauses instead.
            if (this.Phase != "playing" || online.Count == 0 || online.Any(p => !p.Carried && !p.Prisoner)) return false;
            this.Won = false; this.Phase = "results"; this.Outcome = this.Solo ? "Elkapott a szörny. A meccs véget ért." : "Mindenkit elkapott a szörny. A meccs véget ért.";
            foreach (var p in this.Players) { p.Held = -1; p.Buttons = 0; p.RescueProgress = 0; p.RescueId = ""; }
            this.Announce("MINDENKIT ELKAPTAK!"); return true;
        }

        public void MakeNoise(float x, float y, int floor, bool vase)
        {
            // The noise is always recorded, even when the monster does not react to it.
            this.NoiseX = x; this.NoiseY = y; this.NoiseFloor = floor; this.NoiseLife = 3; this.NoiseSerial++;
            if (vase) this.Beast.Rage = 30;
            // The monster ignores noises while carrying a victim and noises inside closets.
            if (this.Beast.State == "carry" || floor >= 100) return;
            this.Beast.TargetId = ""; this.Beast.State = "investigate"; this.Beast.TargetFloor = floor;
            // A noise outside the house walls sends the monster to (670, 656), just inside the
            // ground-floor entrance, since it cannot leave the house.
            this.Beast.TargetX = World.Inside(x, y) ? x : 670; this.Beast.TargetY = World.Inside(x, y) ? y : 656;
            // SearchTime is the time the monster spends looking around once it reaches the spot.
            this.Beast.SearchTime = 7f; this.Beast.PathClock = 0; this.path.Clear();
        }

        public bool CanSee(Player p)
        {
            // Hidden, captured, disconnected players, those with Grace left, and anyone outside
            // the house or on another floor are invisible.
            if (!p.Connected || p.Hidden || p.Prisoner || p.Carried || p.Grace > 0 || p.Floor != this.Beast.Floor || !World.Inside(p.X, p.Y)) return false;
            float distance = World.Dist(this.Beast.X, this.Beast.Y, p.X, p.Y);
            if (distance > 330) return false;
            float angle = (float)Math.Atan2(p.Y - this.Beast.Y, p.X - this.Beast.X);
            // The view cone accepts angles whose cosine is at least 0.55, about 56.6° on each side
            // of the monster's facing.
            if (Math.Cos(angle - this.Beast.Angle) < 0.55) return false;
            return this.ClearSight(this.Beast.X, this.Beast.Y, p.X, p.Y, p.Floor);
        }

        public void BeginRaid(float seconds = 32)
        {
            // The next warning is scheduled 160–245 seconds after this raid starts.
            this.RaidRemaining = seconds; this.RaidWarning = 0; this.RaidIn = 160 + (float)this.Rng.NextDouble() * 85;
            // A monster carrying a victim finishes the carry first; StepMonster switches it to
            // raid when it drops the victim.
            if (this.Beast.State != "carry") { this.Beast.State = "raid"; this.Beast.TargetId = ""; this.PickPatrol(); }
            this.Announce("RAID! Bújjatok el, amíg véget nem ér!");
        }

        /// <summary>
        /// Only one stage counts down per tick: the running raid, then the warning, then the wait
        /// until the next warning.
        /// </summary>
        private void StepRaid(float dt)
        {
            if (this.RaidRemaining > 0)
            {
                this.RaidRemaining = Math.Max(0, this.RaidRemaining - dt);
                if (this.RaidRemaining == 0) { if (this.Beast.State == "raid") { this.Beast.State = "patrol"; this.PickPatrol(); } this.Announce("A RAID VÉGET ÉRT. Óvatosan előbújhattok."); }
            }
            else if (this.RaidWarning > 0) { this.RaidWarning -= dt; if (this.RaidWarning <= 0) this.BeginRaid(); }
            else { this.RaidIn -= dt; if (this.RaidIn <= 0) { this.RaidWarning = 7; this.Announce("Valami készül… 7 másodperc múlva RAID! Keress búvóhelyet!"); } }
        }

        private void PickPatrol()
        {
            // There are seven patrol points, the last one in the central corridor. PatrolIndex
            // post-increments, so each call moves one point forward.
            float[,] points = { { 270, 205 }, { 590, 210 }, { 924, 220 }, { 270, 566 }, { 584, 574 }, { 920, 574 }, { 585, 389 } };
            int cycle = this.Beast.PatrolIndex++;
            this.Beast.TargetX = points[cycle % 7, 0]; this.Beast.TargetY = points[cycle % 7, 1]; this.Beast.TargetFloor = this.Beast.Floor;
            // On cycles 3, 6, 9 and so on, the target floor is one above the current one, wrapping
            // from floor 2 to the basement.
            if (cycle > 0 && cycle % 3 == 0) this.Beast.TargetFloor = this.Beast.Floor == 2 ? -1 : this.Beast.Floor + 1;
            // Patrol points that would land in the basement cell area are replaced. For example,
            // cycle 3 on floor 2 gives (270, 566) on floor -1, which becomes (790, 575).
            if (this.Beast.TargetFloor == -1 && this.Beast.TargetX < 500 && this.Beast.TargetY > 480) { this.Beast.TargetX = 790; this.Beast.TargetY = 575; }
            this.Beast.PathClock = 0; this.path.Clear();
        }

        public void Capture(Player p)
        {
            // Capture only works on an exposed player inside the house and on the monster's floor.
            if (p.Hidden || p.Prisoner || p.Carried || !World.Inside(p.X, p.Y) || p.Floor != this.Beast.Floor) return;
            p.Held = -1; p.Hidden = false; p.Carried = true; p.Prisoner = false; p.OpeningDoor = -1; p.RescueProgress = 0;
            this.Beast.State = "carry"; this.Beast.VictimId = p.Id; this.Beast.TargetId = ""; this.Beast.TargetFloor = -1;
            // The monster heads for the drop point outside the basement cell door.
            this.Beast.TargetX = 483; this.Beast.TargetY = 580; this.Beast.PathClock = 0; this.path.Clear();
            this.Announce(p.Name + " a szörny fogságába került! A pincében menthető meg.");
        }

        private void StepMonster(float dt)
        {
            // Rage and the stair cooldown decay every tick, whatever the state.
            var m = this.Beast; m.Rage = Math.Max(0, m.Rage - dt); m.StairCooldown = Math.Max(0, m.StairCooldown - dt);
            if (m.State == "carry")
            {
                var victim = this.Players.FirstOrDefault(p => p.Id == m.VictimId);
                // If the victim is gone or disconnects mid-carry, a known victim is put straight
                // into the cell and the monster resumes patrol.
                if (victim == null || !victim.Connected) { if (victim != null) { victim.Carried = false; victim.Prisoner = true; victim.Floor = -1; victim.X = 390; victim.Y = 570; } m.State = "patrol"; m.VictimId = ""; this.PickPatrol(); return; }
                // While carrying, the monster moves at a fixed 81 toward the drop point, and the
                // victim is placed 21 units behind it.
                m.Speed = 81; m.TargetFloor = -1; m.TargetX = 483; m.TargetY = 580; this.MoveMonster(dt);
                victim.Floor = m.Floor; victim.X = m.X - 21 * (float)Math.Cos(m.Angle); victim.Y = m.Y - 21 * (float)Math.Sin(m.Angle);
                // Dropping the victim within 26 of the drop point makes them a prisoner. Prisoners
                // are stacked 27 apart by color, from y 540.
                if (m.Floor == -1 && World.Dist(m.X, m.Y, 483, 580) < 26) { victim.Carried = false; victim.Prisoner = true; victim.X = 385; victim.Y = 540 + victim.Color * 27; m.VictimId = ""; m.State = this.RaidRemaining > 0 ? "raid" : "patrol"; this.PickPatrol(); }
                return;
            }
            // The nearest visible player becomes the chase target, refreshed every tick with their
            // current position.
            var target = this.Players.Where(p => this.CanSee(p)).OrderBy(p => World.Dist(p.X, p.Y, m.X, m.Y)).FirstOrDefault();
            if (target != null) { m.State = "chase"; m.TargetId = target.Id; m.TargetFloor = target.Floor; m.TargetX = target.X; m.TargetY = target.Y; m.SearchTime = 7; }
            else if (m.State == "chase") { m.State = this.RaidRemaining > 0 ? "raid" : "investigate"; m.TargetId = ""; m.SearchTime = 6; if (this.RaidRemaining > 0) this.PickPatrol(); }
            if (this.RaidRemaining > 0 && m.State != "chase") m.State = "raid";
            // Speed priority is raid 540, then rage 360, then chasing or investigating 198, then
            // patrol 90.
            m.Speed = this.RaidRemaining > 0 ? World.RaidSpeed : m.Rage > 0 ? World.RageSpeed : m.State == "chase" || m.State == "investigate" ? World.ChaseSpeed : World.PatrolSpeed;
            // TargetX of 0 marks a monster that has no goal yet, such as the fresh one from
            // BuildHouse.
            if (m.TargetX == 0) this.PickPatrol();
            this.MoveMonster(dt);
            // Capture requires the target to still be visible after the move and within 30 units.
            if (target != null && target.Floor == m.Floor && this.CanSee(target) && World.Dist(m.X, m.Y, target.X, target.Y) < 30) { this.Capture(target); return; }
            if (m.Floor == m.TargetFloor && World.Dist(m.X, m.Y, m.TargetX, m.TargetY) < 32)
            {
                // While searching, the monster turns 1.8 radians per second in place until
                // SearchTime runs out.
                if (m.State == "investigate") { m.SearchTime -= dt; m.Angle += dt * 1.8f; if (m.SearchTime <= 0) { m.State = "patrol"; this.PickPatrol(); } }
                else if (m.State == "patrol" || m.State == "raid") this.PickPatrol();
            }
        }

        private void MoveMonster(float dt)
        {
            var m = this.Beast; float tx = m.TargetX, ty = m.TargetY;
            // To change floors, the monster first walks to the up stairs (967, 389) or the down
            // stairs (1043, 389), the same spots CheckStairs uses for players.
            if (m.Floor != m.TargetFloor) { tx = m.TargetFloor > m.Floor ? 967 : 1043; ty = 389; }
            if (m.Floor != m.TargetFloor && World.Dist(m.X, m.Y, tx, ty) < 27 && m.StairCooldown <= 0)
            { m.Floor += m.TargetFloor > m.Floor ? 1 : -1; m.X = 872; m.Y = 389; m.StairCooldown = 0.75f; m.PathClock = 0; this.path.Clear(); return; }
            if (m.StairCooldown > 0) return;
            // The monster forces closed doors within 43 units open itself: about 0.59 s at 1.7
            // progress per second, or about 0.17 s at 6 per second during a raid.
            foreach (var d in this.Doors.Where(d => d.Floor == m.Floor && !d.Open)) { float distance = World.Dist(m.X, m.Y, World.Clamp(m.X, d.X, d.X + d.W), World.Clamp(m.Y, d.Y, d.Y + d.H)); if (distance < 43) { d.Progress += dt * (this.RaidRemaining > 0 ? 6 : 1.7f); if (d.Progress >= 1) { d.Open = true; d.Operator = ""; m.PathClock = 0; } } }
            m.PathClock -= dt;
            // Paths are replanned at most every 0.45 s, or sooner when PathClock is reset to zero.
            if (m.PathClock <= 0) { this.path = this.FindPath(m.X, m.Y, tx, ty, m.Floor); m.PathClock = 0.45f; }
            while (this.path.Count > 0 && World.Dist(m.X, m.Y, this.path[0].X, this.path[0].Y) < 9) this.path.RemoveAt(0);
            if (this.path.Count == 0) return;
            var point = this.path[0]; float dx = point.X - m.X, dy = point.Y - m.Y, length = (float)Math.Sqrt(dx * dx + dy * dy); if (length < 0.01f) return;
            dx /= length; dy /= length; m.Angle = (float)Math.Atan2(dy, dx); float step = Math.Min(length, m.Speed * dt);
            // The move is split into substeps of at most 7 units so it cannot skip through thin
            // walls; for example, 540 × 0.1 = 54 units becomes 8 parts.
            int parts = Math.Max(1, (int)Math.Ceiling(step / 7));
            // X and Y are tried separately so the monster slides along walls instead of stopping.
            for (int i = 0; i < parts; i++) { float nx = m.X + dx * step / parts, ny = m.Y + dy * step / parts; if (!this.Blocked(nx, m.Y, 13, m.Floor, false, true)) m.X = nx; if (!this.Blocked(m.X, ny, 13, m.Floor, false, true)) m.Y = ny; }
        }

        /// <summary>
        /// Breadth-first search on a 44 × 26 grid with 22-unit spacing from (122, 122), which
        /// covers x 122–1068 and y 122–672. Closed doors are ignored, so routes pass through doors
        /// the monster then forces open.
        /// </summary>
        public List<NavPoint> FindPath(float ax, float ay, float bx, float by, int floor)
        {
            const int width = 44, height = 26, nodes = width * height;
            bool[] walkable = new bool[nodes];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) walkable[y * width + x] = !this.Blocked(122 + x * 22, 122 + y * 22, 14, floor, true, true);
            int start = -1, goalNode = -1; float best = float.MaxValue, bestGoal = float.MaxValue;
            // Start and goal snap to the walkable nodes nearest A and B by squared distance.
            for (int i = 0; i < nodes; i++) if (walkable[i]) { float cx = 122 + i % width * 22, cy = 122 + i / width * 22; float d1 = (cx - ax) * (cx - ax) + (cy - ay) * (cy - ay), g = (cx - bx) * (cx - bx) + (cy - by) * (cy - by); if (d1 < best) { best = d1; start = i; } if (g < bestGoal) { bestGoal = g; goalNode = i; } }
            var result = new List<NavPoint>(); if (start < 0 || goalNode < 0) return result;
            // -1 marks an unvisited node. The start points to itself so it counts as visited.
            int[] previous = Enumerable.Repeat(-1, nodes).ToArray(); var queue = new Queue<int>(); queue.Enqueue(start); previous[start] = start;
            int[] offsetX = { 1, -1, 0, 0 }, offsetY = { 0, 0, 1, -1 };
            while (queue.Count > 0)
            {
                int current = queue.Dequeue(); if (current == goalNode) break;
                for (int direction = 0; direction < 4; direction++)
                {
                    int x = current % width + offsetX[direction], y = current / width + offsetY[direction]; if (x < 0 || x >= width || y < 0 || y >= height) continue; int next = y * width + x;
                    if (walkable[next] && previous[next] < 0) { previous[next] = current; queue.Enqueue(next); }
                }
            }
            // An unreachable goal gives an empty path, so MoveMonster stands still until the next
            // replan.
            if (previous[goalNode] < 0) return result;
            // Walking back from the goal yields every node except the start, in reverse order.
            for (int at = goalNode; at != start; at = previous[at]) result.Add(new NavPoint(122 + at % width * 22, 122 + at / width * 22));
            // The exact target is added after the last node when it is free, and also when start
            // and goal are the same node, so the path is never empty in that case.
            result.Reverse(); if (result.Count == 0 || !this.Blocked(bx, by, 14, floor, true, true)) result.Add(new NavPoint(bx, by)); return result;
        }

        public void Step(float dt)
        {
            // dt is capped at 0.1 s so a long frame cannot move anything far enough to pass
            // through walls in one step.
            dt = World.Clamp(dt, 0, 0.1f); this.BannerTime = Math.Max(0, this.BannerTime - dt); this.NoiseLife = Math.Max(0, this.NoiseLife - dt);
            // Sparks and banner timers run before the phase check, so they also fade in the lobby
            // and results.
            foreach (var s in this.Sparks) { s.Life -= dt; s.Y -= dt * 14; } this.Sparks.RemoveAll(s => s.Life <= 0);
            if (this.Phase != "playing") return;
            // With nobody connected, the clock and raids stop.
            this.Pause = this.Players.All(p => !p.Connected) ? "Várunk a játékosokra…" : ""; if (this.Pause != "" || this.CheckDefeat()) return;
            this.Elapsed += dt; this.Remaining = Math.Max(0, World.RoundSeconds - this.Elapsed); this.StepRaid(dt);

            foreach (var p in this.Players)
            {
                // Timers count down even for disconnected players.
                p.DashCooldown = Math.Max(0, p.DashCooldown - dt); p.Dash = Math.Max(0, p.Dash - dt); p.Stun = Math.Max(0, p.Stun - dt); p.Grace = Math.Max(0, p.Grace - dt); p.StairCooldown = Math.Max(0, p.StairCooldown - dt); p.NoiseClock = Math.Max(0, p.NoiseClock - dt);
                if (!p.Connected) { p.Held = -1; p.Buttons = 0; continue; }
                // Each input is a counter, and any change since the last tick counts as a single
                // press, however many increments it holds. The order of presses within one tick is
                // grab, fast, hide, then flashlight.
                if (p.GrabCount != p.LastGrab) this.Interact(p, false); if (p.FastCount != p.LastFast) this.Interact(p, true); if (p.GlueCount != p.LastGlue) this.Hide(p); if (p.FlashCount != p.LastFlash) p.Flashlight = !p.Flashlight;
                // A dash lasts 0.25 s with a 2.5 s cooldown; a press made during the cooldown is
                // consumed and lost.
                if (p.BoostCount != p.LastBoost && p.DashCooldown <= 0 && !p.Hidden && !p.Carried && !p.Prisoner) { p.Dash = 0.25f; p.DashCooldown = 2.5f; p.Dashes++; }
                p.LastGrab = p.GrabCount; p.LastFast = p.FastCount; p.LastGlue = p.GlueCount; p.LastBoost = p.BoostCount; p.LastFlash = p.FlashCount;
                // Opening stops if the player moves more than 75 away, another player takes over
                // the door, or the player hides or is captured. A full opening takes 2.5 s, or
                // 0.25 s when fast.
                if (p.OpeningDoor != -1) { var d = this.Doors.FirstOrDefault(door => door.Id == p.OpeningDoor); if (d == null || d.Operator != p.Id || World.DoorDistance(p, d) > 75 || p.Hidden || p.Carried || p.Prisoner) p.OpeningDoor = -1; else { p.DoorProgress += dt / (d.Fast ? 0.25f : 2.5f); d.Progress = p.DoorProgress; if (p.DoorProgress >= 1) { this.CompleteDoor(d, d.Fast, this.Rng.NextDouble()); p.OpeningDoor = -1; } } }
                this.Rescue(p, dt);
                if (p.Carried || p.Prisoner) continue;
                // Players hidden under a sofa ride it to its floor and position, and are exposed
                // when it is delivered or missing.
                if (p.Hidden && p.Floor < 100) { var cargo = this.Items.FirstOrDefault(c => c.Id == p.HideId); if (cargo != null && !cargo.Delivered) { p.X = cargo.X; p.Y = cargo.Y + 8; p.Floor = cargo.Floor; } else { p.Hidden = false; p.HideId = -1; } continue; }
                // Button bits: 8 is right, 4 is left, 2 is down (+y) and 1 is up; bit 16 is read
                // by Rescue. Diagonals are normalized to unit length.
                float moveX = ((p.Buttons & 8) == 0 ? 0 : 1) - ((p.Buttons & 4) == 0 ? 0 : 1), moveY = ((p.Buttons & 2) == 0 ? 0 : 1) - ((p.Buttons & 1) == 0 ? 0 : 1), h = (float)Math.Sqrt(moveX * moveX + moveY * moveY);
                if (h > 0) { moveX /= h; moveY /= h; p.Angle = (float)Math.Atan2(moveY, moveX); }
                // Speed is 180 empty-handed and 122 (108 solo) while holding. A dash multiplies it
                // by 1.85, stun by 0.18 and opening a door by 0.2; for example, a dashing holder
                // moves at 225.7. Closet occupants move at a fixed 105.
                float s = p.Held < 0 ? World.PlayerSpeed : this.Solo ? 108 : 122; if (p.Dash > 0) s *= 1.85f; if (p.Stun > 0) s *= 0.18f; if (p.OpeningDoor != -1) s *= 0.2f; if (p.Hidden) s = 105f;
                // Velocity eases toward the target rate at a frame-rate independent rate; at dt =
                // 1/60, k = 1 − e^−0.25 ≈ 0.221.
                float k = 1 - (float)Math.Exp(-15 * dt); p.VX += (moveX * s - p.VX) * k; p.VY += (moveY * s - p.VY) * k; float nx = p.X + p.VX * dt, ny = p.Y + p.VY * dt;
                // Axes are resolved separately, and a blocked axis loses its velocity, so the
                // player slides along walls.
                if (!this.Blocked(nx, p.Y, 15, p.Floor, false, false)) p.X = nx; else p.VX = 0;
                if (!this.Blocked(p.X, ny, 15, p.Floor, false, false)) p.Y = ny; else p.VY = 0;
                // Closet occupants cannot use the stairs.
                if (!p.Hidden) this.CheckStairs(p);
            }
            // Cargo runs after players so items follow the holders' new positions, and the monster
            // runs after both.
            this.StepCargo(dt); this.StepMonster(dt);
            // Any two exposed players on the same floor closer than 31 units are each pushed half
            // the overlap apart, unless the push would put them in a wall. For example, 21 units
            // apart means 5 units each.
            for (int i = 0; i < this.Players.Count; i++) for (int j = i + 1; j < this.Players.Count; j++) { var a = this.Players[i]; var b = this.Players[j]; float distance = World.Dist(a.X, a.Y, b.X, b.Y); if ((a.Floor == b.Floor) && !a.Carried && !b.Carried && !a.Prisoner && !b.Prisoner && (!a.Hidden || a.Floor >= 100) && (!b.Hidden || b.Floor >= 100) && distance > 0 && distance < 31) { float push = (31 - distance) * 0.5f, ux = (b.X - a.X) / distance * push, uy = (b.Y - a.Y) / distance * push; if (!this.Blocked(a.X - ux, a.Y - uy, 15, a.Floor, false, false)) { a.X -= ux; a.Y -= uy; } if (!this.Blocked(b.X + ux, b.Y + uy, 15, b.Floor, false, false)) { b.X += ux; b.Y += uy; } } }
            // Win is checked before defeat, so delivering the last needed item on the same tick
            // the last player is caught still wins.
            if (this.TotalDelivered >= this.Target) this.Finish(); else this.CheckDefeat();
        }

        private void StepCargo(float dt)
        {
            foreach (var c in this.Items.Where(c => !c.Delivered && !c.Broken))
            {
                c.HitCooldown = Math.Max(0, c.HitCooldown - dt);
                // Only connected, exposed holders on the item's floor count as carriers; holders
                // elsewhere neither move the item nor count toward Need.
                var carriers = this.Players.Where(p => p.Connected && p.Held == c.Id && p.Floor == c.Floor && !p.Hidden && !p.Carried && !p.Prisoner).ToList();
                float tx = c.X, ty = c.Y, angle = c.Angle;
                if (carriers.Count >= c.Need)
                {
                    float mx = carriers.Average(p => p.X), my = carriers.Average(p => p.Y);
                    // A single carrier pulls the item to a point 27 units ahead of their facing.
                    // Sofas and pianos also turn toward that facing at up to 2 radians per second,
                    // using the angle difference wrapped to ±π.
                    if (carriers.Count == 1) { mx += 27 * (float)Math.Cos(carriers[0].Angle); my += 27 * (float)Math.Sin(carriers[0].Angle); if (c.Kind == 1 || c.Kind == 2) { float da = (float)Math.Atan2(Math.Sin(carriers[0].Angle - angle), Math.Cos(carriers[0].Angle - angle)); angle += World.Clamp(da, -dt * 2, dt * 2); } }
                    else { float aim = (float)Math.Atan2(carriers[1].Y - carriers[0].Y, carriers[1].X - carriers[0].X), da = (float)Math.Atan2(Math.Sin(aim - angle), Math.Cos(aim - angle)); angle += World.Clamp(da, -dt * 2, dt * 2); }
                    // Each axis moves at most 135 units per second toward the target.
                    tx += World.Clamp(mx - c.X, -dt * 135, dt * 135); ty += World.Clamp(my - c.Y, -dt * 135, dt * 135);
                }
                bool crash = false;
                // Moves and the turn are tried one at a time. A blocked attempt counts as a crash
                // only if it would have moved more than 0.06 units or turned more than 0.001
                // radians.
                if (!this.CargoBlocked(c, tx, c.Y, c.Angle)) c.X = tx; else if (Math.Abs(tx - c.X) > 0.06f) crash = true;
                if (!this.CargoBlocked(c, c.X, ty, c.Angle)) c.Y = ty; else if (Math.Abs(ty - c.Y) > 0.06f) crash = true;
                if (!this.CargoBlocked(c, c.X, c.Y, angle)) c.Angle = angle; else if (Math.Abs(angle - c.Angle) > 0.001f) crash = true;
                // Only items that have carriers take damage, so items lying still are never hurt
                // by collisions.
                if (crash && carriers.Count > 0) this.Impact(c);
                foreach (var p in carriers)
                {
                    // Each carrier is leashed to the item. Two-person items hold carriers at half
                    // width + 25 (their ends); others at half the larger side + 27.
                    float d = World.Dist(p.X, p.Y, c.X, c.Y), reach = c.Need == 2 ? c.W / 2 + 25 : Math.Max(c.W, c.H) / 2 + 27;
                    // If the leash point is blocked, the carrier stays put, and lets go once they
                    // are more than 75 beyond reach.
                    if (d > reach) { float nx = c.X + (p.X - c.X) / d * reach, ny = c.Y + (p.Y - c.Y) / d * reach; if (!this.Blocked(nx, ny, 15, p.Floor, false, false)) { p.X = nx; p.Y = ny; } else if (d > reach + 75) p.Held = -1; }
                }
                // Delivery happens when an item is released on the ground floor inside the truck
                // area. Pay is value × health / 100, truncated; for example, 460 at health 84
                // gives 386. Every player within 170 units is credited.
                if (!c.Broken && carriers.Count == 0 && c.Floor == 0 && World.InTruck(c.X, c.Y)) { c.Delivered = true; this.Money += (int)(c.Value * c.Health / 100); this.TotalDelivered++; this.JobDelivered = this.TotalDelivered; foreach (var p in this.Players.Where(a => a.Floor == 0 && World.Dist(a.X, a.Y, c.X, c.Y) < 170)) p.Delivered++; this.Pop(c.X, c.Y, "+" + (int)(c.Value * c.Health / 100) + " Ft", 5, 0); }
            }
        }

        public void CheckStairs(Player p)
        {
            // Closet occupants and captured players never use the stairs.
            if (p.Floor >= 100 || p.Floor < -1 || p.Floor > 2 || p.Carried || p.Prisoner) return;
            float up = World.Dist(p.X, p.Y, 967, 389), down = World.Dist(p.X, p.Y, 1043, 389);
            // The latch set on arrival clears only once the player is more than 44 units from both
            // stair points, so landing on the stairs does not trigger them again.
            if (up > 44 && down > 44) p.StairLatch = false;
            if (p.StairLatch || p.StairCooldown > 0) return;
            // Coming within 24 of the up point climbs, below the top floor; coming within 24 of
            // the down point descends, above the basement.
            int target = p.Floor; if (up < 24 && p.Floor < 2) target++; else if (down < 24 && p.Floor > -1) target--; else return;
            var held = this.Items.FirstOrDefault(c => c.Id == p.Held);
            var carriers = held == null ? new[] { p } : this.Players.Where(a => a.Held == held.Id).ToArray();
            // An item moves between floors only when at least Need holders are all on this floor
            // within 140 units. Otherwise the player waits a 1 s cooldown.
            if (held != null && (carriers.Length < held.Need || carriers.Any(a => a.Floor != p.Floor || World.Dist(a.X, a.Y, p.X, p.Y) > 140))) { this.Pop(p.X, p.Y, "A társad is jöjjön a lépcsőhöz!", p.Color, p.Floor); p.StairCooldown = 1; return; }
            // Reaching the stairs while any carrier is dashing makes them fall one floor down
            // instead, even at the up stairs. In the basement this cannot happen.
            bool fell = carriers.Any(a => a.Dash > 0) && p.Floor > -1; if (fell) target = p.Floor - 1;
            // Carriers land 66 units apart from x 835, latched, still and on a 1.3 s cooldown; a
            // fall adds a 2.5 s stun.
            int slot = 0; foreach (var carrier in carriers) { carrier.Floor = target; carrier.X = 835 + slot * 66; carrier.Y = 389; carrier.StairLatch = true; carrier.StairCooldown = 1.3f; carrier.VX = carrier.VY = 0; if (fell) { carrier.Stun = 2.5f; carrier.Falls++; } slot++; }
            // The item lands beside the carriers at angle 0 and takes an Impact if they fell.
            if (held != null) { held.Floor = target; held.X = carriers.Average(a => a.X) + 10; held.Y = 389; held.Angle = 0; if (fell) this.Impact(held); }
            if (fell) { this.MakeNoise(855, 389, target, false); this.Pop(850, 389, "LEESTÉL A LÉPCSŐN!", 4, target); }
        }

        private void Rescue(Player p, float dt)
        {
            // Rescue continues only while bit 16 is held; letting go resets progress.
            bool holding = (p.Buttons & 16) != 0;
            if (!holding || p.Carried || p.Prisoner || p.Hidden || !p.Connected) { p.RescueProgress = 0; p.RescueId = ""; return; }
            // The first connected prisoner within 115 of (449, prisoner's y), near the cell door,
            // is picked; the rescuer must be in the basement.
            var prisoner = p.Floor == -1 ? this.Players.FirstOrDefault(a => a.Id != p.Id && a.Connected && a.Prisoner && a.Floor == -1 && World.Dist(p.X, p.Y, 449, a.Y) < 115) : null;
            if (prisoner == null) { p.RescueProgress = 0; p.RescueId = ""; return; }
            // Switching to a different prisoner restarts progress.
            if (p.RescueId != prisoner.Id) { p.RescueId = prisoner.Id; p.RescueProgress = 0; }
            // A full rescue takes 3 seconds of holding.
            p.RescueProgress += dt / 3.0f;
            // Working the lock makes a noise at the cell door once per second, which draws the
            // monster to it.
            if (p.NoiseClock <= 0) { p.NoiseClock = 1; this.MakeNoise(447, 580, -1, false); this.Pop(447, 575, "KATT…", 4, -1); }
            // The threshold sits just below 1 so that summed dt/3 steps still finish despite float
            // rounding. The freed player appears outside the cell at x 491 with 5 seconds of
            // Grace.
            if (p.RescueProgress >= 0.99999f) { prisoner.Prisoner = false; prisoner.Carried = false; prisoner.Floor = -1; prisoner.X = 491; prisoner.Y = 574 + prisoner.Color * 22; prisoner.Grace = 5; prisoner.Stun = 0; p.RescueProgress = 0; p.RescueId = ""; p.Rescues++; this.Announce(prisoner.Name + " kiszabadult a pincéből!"); }
        }
    }
}
