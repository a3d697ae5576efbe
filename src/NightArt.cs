/*
 * Draws one player's view of the world into a screen rectangle. The camera is 560 world units wide
 * around that player, and the mouse aim maps back through the same camera. Layers go back to
 * front: building and floor decor, closets, walls, doors, stairs, cargo, players, then the beast
 * if lit. After that comes a darkness mask with holes cut by ray-marched lights, then lit closets
 * and the own player again, labels, sparks and the noise ring. Floors of 100 and above draw a
 * separate wardrobe room instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Ixvolin
{
    public static class NightArt
    {
        /// <summary>
        /// The width is fixed at 560 and the height keeps the area's aspect: a 1120x630 area gives
        /// h = 315. The view centres 34 units above the player.
        /// </summary>
        public static RectangleF CameraBounds(Player p, RectangleF area)
        {
            float h = 560f * area.Height / area.Width;
            return new RectangleF(p.X - 280f, p.Y - 34f - h / 2f, 560f, h);
        }

        /// <summary>
        /// Maps the cursor from screen space into world space through the camera and returns its
        /// angle from the player. If the cursor is within 0.1 units of the player, the old
        /// LightAngle is kept, because Atan2 of a near-zero vector gives no useful direction.
        /// </summary>
        public static float AimAtCursor(Player p, RectangleF area, PointF cursor)
        {
            RectangleF c = CameraBounds(p, area);
            float dx = c.X + (cursor.X - area.X) * c.Width / area.Width - p.X;
            float dy = c.Y + (cursor.Y - area.Y) * c.Height / area.Height - p.Y;
            return dx * dx + dy * dy < .01f ? p.LightAngle : (float)Math.Atan2(dy, dx);
        }

        public static void Scene(Graphics g, World w, RectangleF area, string id, float time, bool labels)
        {
            // An unknown id falls back to the first player. With no players nothing is drawn.
            Player p = w.Players.FirstOrDefault(a => a.Id == id) ?? w.Players.FirstOrDefault(); if (p == null) return;
            // After the clip, world points map into the area: shift to the area origin, scale
            // world to screen, then shift by the camera origin. Every exit path must call Restore
            // so the caller's transform and clip come back.
            RectangleF c = CameraBounds(p, area); GraphicsState state = g.Save(); g.SetClip(area, CombineMode.Intersect);
            g.TranslateTransform(area.X, area.Y); g.ScaleTransform(area.Width / c.Width, area.Height / c.Height); g.TranslateTransform(-c.X, -c.Y);
            int floor = p.Floor;
            Art.Rect(g, Color.FromArgb(9, 18, 29), c.X, c.Y, c.Width, c.Height);
            // State is restored here too, because this early return skips the final Restore.
            if (floor >= 100) { WardrobeRoom(g, w, p, time); g.Restore(state); return; }
            // The ground floor fills the whole camera. Other floors cover only the fixed building
            // rectangle, so the outside keeps the dark base colour.
            if (floor == 0)
            {
                    Art.Rect(g, Color.FromArgb(22, 42, 43), c.X, c.Y, c.Width, c.Height);
                    Art.Rect(g, Color.FromArgb(26, 34, 44), 1126, c.Y, Math.Max(0, c.Right - 1126), c.Height);
            }
            else
            {
                    Art.Rect(g, Color.FromArgb(22, 42, 43), 35, 38, 1090, 755);
                    Art.Rect(g, Color.FromArgb(26, 34, 44), 1126, 38, 279, 755);
            }
            // Modular arithmetic scatters 24 spots in fixed places: i = 1 gives (217, 285).
            for (int i = 0; i < 24; i++) { float sx = 44 + i * 173 % 1050; float sy = 48 + i * 237 % 728; Art.Ellipse(g, Color.FromArgb(15, 30, 35), sx, sy, 24, 13); }
            Art.Rect(g, Color.FromArgb(28, 24, 32), 110, 105, 980, 585);
            Color concrete = floor == -1 ? Color.FromArgb(80, 85, 89) : floor == 1 ? Color.FromArgb(114, 99, 101) : Color.FromArgb(122, 105, 86);
            Art.Rect(g, concrete, 111, 106, 978, 583);
            // Rows are 36 units apart. Rows with y % 72 == 38 (110, 182, ...) shift their joints
            // by 80, which staggers the tiles.
            for (int y = 110; y < 690; y += 36) { Art.Line(g, Color.FromArgb(40, 10, 12, 19), 1, 111, y, 1089, y); for (int x = 122 + (y % 72 == 38 ? 80 : 0); x < 1089; x += 130) Art.Line(g, Color.FromArgb(35, 10, 12, 19), 1, x, y, x, y + 36); }
            Art.Rect(g, Color.FromArgb(77, 79, 94), 112, 335, 976, 123);
            if (floor == 0)
            {
                    Art.Rect(g, Color.FromArgb(69, 77, 85), 590, 706, 170, 83);
                    Art.Round(g, Color.FromArgb(27, 40, 52), 579, 735, 197, 39, 7);
                    Art.Center(g, "BEJÁRAT", 678, 744, 18, Art.Paper, true);
                    Truck(g);
            }
            else
            {
                    Art.Center(g, "ÉJSZAKA / 23:47", 1257, 196, 18, Color.FromArgb(120, 149, 169), false);
                    Art.Ellipse(g, Color.FromArgb(213, 224, 212), 1240, 86, 46, 46);
                    Art.Ellipse(g, Color.FromArgb(26, 34, 44), 1255, 76, 42, 45);
                    Art.Center(g, "TEHERAUTÓ", 1256, 401, 18, Color.FromArgb(100, 129, 147), false);
                    Art.Center(g, "a földszinten", 1256, 429, 18, Color.FromArgb(100, 129, 147), false);
            }
            if (floor == -1) { Art.Round(g, Color.FromArgb(37, 38, 50), 161, 502, 268, 138, 3); for (int i = 167; i < 430; i += 27) Art.Line(g, Color.FromArgb(126, 133, 143), 3, i, 502, i, 640); Art.Text(g, "FOGDA", 224, 510, 25, Color.FromArgb(189, 173, 137), true); Art.Round(g, Art.Yellow, 434, 551, 13, 60, 3); }
            foreach (Closet cl in w.Closets.Where(k => k.Floor == floor)) DrawCloset(g, w, cl, labels);
            // Each wall is drawn as a shadow, then a side face, then a top face 13 units higher.
            foreach (Wall a in w.Walls.Where(a => a.Floor == floor)) { Art.Rect(g, Color.FromArgb(65, 3, 6, 15), a.X + 4, a.Y + 3, a.W + 4, a.H + 10); Art.Rect(g, Color.FromArgb(62, 66, 86), a.X, a.Y - 10, a.W, a.H + 10); Art.Rect(g, Color.FromArgb(136, 142, 157), a.X, a.Y - 13, a.W, a.H); }
            foreach (Door d in w.Doors.Where(d => d.Floor == floor))
            {
                    // An open door is drawn as a thin leaf. Its orientation comes from whether the
                    // doorway is wider than it is tall.
                    if (d.Open) { if (d.W > d.H) Art.Rect(g, Color.FromArgb(125, 81, 66), d.X, d.Y - 8, 10, 59); else Art.Rect(g, Color.FromArgb(125, 81, 66), d.X - 3, d.Y, 58, 10); }
                    else { Art.Round(g, Color.FromArgb(117, 77, 62), d.X, d.Y - 7, d.W, d.H + 8, 3); Art.Line(g, Color.FromArgb(172, 117, 72), 2, d.X + 3, d.Y - 4, d.X + d.W - 3, d.Y - 4); Art.Ellipse(g, Art.Yellow, d.X + d.W / 2, d.Y - 3, 5, 5); }
            }
            // Floor 2 gets no up stair and floor -1 gets no down stair.
            if (floor < 2) Stair(g, 967, 389, true);
            if (floor > -1) Stair(g, 1043, 389, false);
            // Sorting by Y paints lower items over higher ones. Delivered items are skipped, and
            // broken ones show as shards instead of a crate.
            foreach (Cargo cargo in w.Items.Where(it => it.Floor == floor && !it.Delivered).OrderBy(it => it.Y))
            {
                    if (cargo.Broken) for (int n = 0; n < 6; n++) Art.Line(g, Color.FromArgb(151, 185, 215), 3, cargo.X - 15 + n * 6, cargo.Y + n % 2 * 10, cargo.X - 10 + n * 6, cargo.Y + 7);
                    else Art.CargoShape(g, cargo, w.Players.Count(x => x.Held == cargo.Id), labels, time);
            }
            foreach (Player x in w.Players.Where(x => x.Floor == floor))
            {
                // A line in the holder's colour tethers each player to the cargo they hold.
                if (x.Held != -1) { Cargo held = w.Items.FirstOrDefault(a => a.Id == x.Held); if (held != null) Art.Line(g, Art.Colors[x.Color], 4, x.X, x.Y - 12, held.X, held.Y - 12); }
                if (x.Hidden) { Art.Round(g, Color.FromArgb(185, Art.Ink), x.X - 44, x.Y + 24, 88, 23, 5); Art.Center(g, "ELBÚJVA", x.X, x.Y + 27, 14, Art.Teal, true); }
                else Art.Person(g, x, x.Id == id, time, false);
                if (x.Stun > 1) Art.Center(g, "✦ ✦ ✦", x.X, x.Y - 111, 23, Art.Yellow, false);
            }
            // The beast is drawn only if some visible player on this floor lights its position by
            // Lit. The darkness pass would hide it anyway outside the lights.
            if (w.Beast.Floor == floor && w.Players.Any(q => q.Floor == floor && !q.Hidden && Lit(w, q, w.Beast.X, w.Beast.Y))) DrawMonster(g, w.Beast, time);
            using (GraphicsPath path = new GraphicsPath())
            {
                foreach (Player x in w.Players.Where(x => x.Floor == floor && !x.Hidden)) AddLight(path, w, x);
                // The dark region is the camera rectangle minus every light polygon, filled almost
                // opaque. A faint warm tint then goes over the lit area.
                using (Region dark = new Region(c)) { dark.Exclude(path); using (SolidBrush sb = new SolidBrush(Color.FromArgb(232, 2, 5, 17))) g.FillRegion(sb, dark); }
                using (SolidBrush warm = new SolidBrush(Color.FromArgb(16, 255, 231, 160))) g.FillPath(warm, path);
            }
            // Closets are drawn again above the darkness when the point 42 units in front of their
            // door is lit, so they show through the mask.
            foreach (Closet cl in w.Closets.Where(x => x.Floor == floor && w.Players.Any(q => q.Floor == floor && !q.Hidden && Lit(w, q, x.X, x.Y + x.Facing * 42))))
                DrawCloset(g, w, cl, labels);
            // The viewing player is redrawn over the mask so they stay visible even outside any
            // light.
            if (!p.Hidden) Art.Person(g, p, true, time, false);
            if (labels)
                foreach (Player x in w.Players.Where(x => x.Floor == floor && !x.Hidden))
                {
                    // A badge is at least 64 wide and grows by 7 per character plus 16, so a
                    // 10-character name gets 86.
                    float bw = Math.Max(64, x.Name.Length * 7 + 16); Art.Round(g, Color.FromArgb(212, Art.Ink), x.X - bw / 2, x.Y - 99, bw, 20, 5); Art.Center(g, x.Name, x.X, x.Y - 96, 12, Art.Colors[x.Color], true);
                }
            foreach (Spark s in w.Sparks.Where(s => s.Floor == floor)) Art.Center(g, s.Text, s.X, s.Y - 53, 21, Art.Colors[s.Color], true);
            // The ring grows and fades as NoiseLife falls. At 3 it has radius 15 and alpha 130; at
            // 1 it has radius 87 and alpha 43.
            if (w.NoiseLife > 0 && w.NoiseFloor == floor) { float r = (3f - w.NoiseLife) * 36 + 15; using (Pen pen = new Pen(Color.FromArgb((int)(w.NoiseLife / 3 * 130), Art.Colors[4]), 2)) g.DrawEllipse(pen, w.NoiseX - r, w.NoiseY - r, r * 2, r * 2); }
            g.Restore(state);
        }

        private static void DrawCloset(Graphics g, World w, Closet c, bool labels)
        {
            // Closets facing negative are rotated 180 degrees about their centre.
            GraphicsState s = g.Save(); g.TranslateTransform(c.X, c.Y); if (c.Facing < 0) g.RotateTransform(180);
            Art.Round(g, Color.FromArgb(40, 8, 9, 16), -29, -15, 66, 50, 4); Art.Round(g, Color.FromArgb(93, 67, 67), -31, -25, 62, 50, 4); Art.Line(g, Color.FromArgb(43, 32, 38), 3, 0, -22, 0, 22); Art.Ellipse(g, Art.Yellow, -7, 5, 3, 5); Art.Ellipse(g, Art.Yellow, 5, 5, 3, 5); Art.Line(g, Color.FromArgb(140, 103, 75), 3, -25, 22, 25, 22);
            // The label is drawn after Restore so its text is never upside down. It counts players
            // inside this closet's wardrobe floor, 100 + Id, and turns yellow at 2.
            g.Restore(s); if (labels) { int count = w.Players.Count(p => p.Floor == 100 + c.Id); Art.Center(g, count + "/2", c.X, c.Y + c.Facing * 39 - 7, 12, count == 2 ? Art.Yellow : Art.Paper, true); }
        }

        /// <summary>
        /// Within 55 units a point is lit by any player with a clear line of sight. Beyond that it
        /// needs a flashlight, a distance up to 325, and an angle inside cos &gt; 0.78, about 0.68
        /// rad either side of LightAngle.
        /// </summary>
        private static bool Lit(World w, Player p, float x, float y)
        {
            float d = World.Dist(p.X, p.Y, x, y);
            if (d < 55) return w.ClearSight(p.X, p.Y, x, y, p.Floor);
            if (!p.Flashlight || d > 325) return false;
            double a = Math.Atan2(y - p.Y, x - p.X);
            return Math.Cos(a - p.LightAngle) > .78 && w.ClearSight(p.X, p.Y, x, y, p.Floor);
        }

        /// <summary>
        /// Adds a 53-unit halo of 37 points, where the first and last share an angle to close it.
        /// With a flashlight it also adds a cone of 36 rays over 1.28 rad centred on LightAngle.
        /// Every point is clipped by Ray.
        /// </summary>
        private static void AddLight(GraphicsPath path, World w, Player p)
        {
            List<PointF> pts = new List<PointF>();
            for (int i = 0; i <= 36; i++) { float a = (float)(i * Math.PI * 2 / 36); pts.Add(Ray(w, p, a, 53)); }
            path.AddPolygon(pts.ToArray());
            if (!p.Flashlight) return;
            List<PointF> cone = new List<PointF> { new PointF(p.X, p.Y) };
            for (int i = 0; i <= 35; i++) { float a = p.LightAngle - .64f + 1.28f * i / 35; cone.Add(Ray(w, p, a, 325)); }
            cone.Add(new PointF(p.X, p.Y));
            // Winding fill makes overlapping polygons count as lit, so the halo and cone merge
            // instead of cancelling.
            path.AddPolygon(cone.ToArray()); path.FillMode = FillMode.Winding;
        }

        /// <summary>
        /// Marches outward in 7-unit steps and returns the last unblocked point, or the player
        /// position if the first step is blocked. A range of 53 therefore reaches at most 49, and
        /// 325 reaches 322.
        /// </summary>
        private static PointF Ray(World w, Player p, float angle, float range)
        {
            float lastX = p.X, lastY = p.Y;
            for (float d = 7; d <= range; d += 7)
            {
                float x = p.X + (float)Math.Cos(angle) * d, y = p.Y + (float)Math.Sin(angle) * d;
                if (w.Blocked(x, y, 1, p.Floor, false, false)) break;
                lastX = x; lastY = y;
            }
            return new PointF(lastX, lastY);
        }

        private static void Stair(Graphics g, float x, float y, bool up)
        {
            Art.Round(g, Color.FromArgb(25, 30, 44), x - 31, y - 43, 63, 89, 5);
            // Up stairs narrow from 58 to 37, down stairs widen from 36 to 57, and each step is 5
            // shades darker.
            for (int i = 0; i < 8; i++) { float w = up ? 58 - i * 3 : 36 + i * 3; Art.Rect(g, Color.FromArgb(130 - i * 5, 140 - i * 5, 153 - i * 5), x - w / 2, y - 35 + i * 8, w, 5); }
            Art.Center(g, up ? "↑ FEL" : "↓ LE", x, y + 51, 16, Art.Yellow, true);
        }

        private static void Truck(Graphics g)
        {
            Art.Round(g, Color.FromArgb(14, 19, 27), 1160, 283, 193, 333, 20);
            Art.Round(g, Color.FromArgb(211, 159, 47), 1171, 261, 173, 334, 17);
            Art.Round(g, Color.FromArgb(28, 58, 77), 1186, 277, 143, 49, 10);
            Art.Rect(g, Color.FromArgb(52, 90, 80), 1181, 355, 153, 229);
            for (int i = 365; i < 585; i += 23) Art.Line(g, Color.FromArgb(75, 117, 101), 2, 1189, i, 1326, i);
            Art.Center(g, "IDE PAKOLJ", 1257, 439, 20, Art.Paper, true);
            Art.Center(g, "E • elengedés", 1257, 474, 17, Art.Paper, false);
            Art.Rect(g, Color.FromArgb(135, 145, 147), 1175, 588, 165, 43);
        }

        public static void DrawMonster(Graphics g, Monster m, float time)
        {
            // The bob runs at frequency 19 when Speed exceeds 200 and 7 otherwise, with an
            // amplitude of 3. The legs move opposite each other.
            float x = m.X, y = m.Y; float bob = (float)Math.Sin(time * (m.Speed > 200 ? 19 : 7)) * 3;
            Art.Ellipse(g, Color.FromArgb(130, 0, 0, 0), x - 35, y - 7, 70, 22);
            Art.Line(g, Color.FromArgb(64, 59, 77), 11, x - 11, y - 14, x - 19, y + 6 + bob);
            Art.Line(g, Color.FromArgb(64, 59, 77), 11, x + 12, y - 14, x + 23, y + 3 - bob);
            Art.Round(g, Color.FromArgb(61, 56, 74), x - 27, y - 66 + bob, 54, 58, 21);
            Art.Line(g, Color.FromArgb(83, 77, 92), 9, x - 22, y - 52 + bob, x - 43, y - 6); Art.Line(g, Color.FromArgb(83, 77, 92), 9, x + 22, y - 52 + bob, x + 46, y - 3);
            Art.Ellipse(g, Color.FromArgb(112, 107, 121), x - 23, y - 92 + bob, 47, 44);
            Art.Ellipse(g, Color.FromArgb(255, 74, 77), x - 13, y - 76 + bob, 9, 5); Art.Ellipse(g, Color.FromArgb(255, 74, 77), x + 5, y - 76 + bob, 9, 5);
            Art.Line(g, Art.Ink, 3, x - 9, y - 59 + bob, x + 10, y - 59 + bob);
        }

        /// <summary>
        /// A fixed interior scene in world coordinates. All players on the viewer's floor are drawn
        /// with the last Person flag set.
        /// </summary>
        private static void WardrobeRoom(Graphics g, World w, Player p, float time)
        {
            Art.Round(g, Color.FromArgb(115, 80, 61), 440, 253, 560, 420, 18); Art.Rect(g, Color.FromArgb(56, 41, 44), 465, 280, 510, 367);
            for (int x = 472; x < 975; x += 35) Art.Line(g, Color.FromArgb(83, 58, 49), 2, x, 282, x, 645);
            Art.Line(g, Color.FromArgb(149, 153, 154), 6, 480, 328, 959, 328);
            for (int i = 0; i < 5; i++) { Art.Line(g, Color.FromArgb(95, 107, 129), 4, 500 + i * 91, 329, 521 + i * 91, 366); Art.Round(g, Color.FromArgb(65 + i * 8, 73, 91), 490 + i * 91, 360, 59, 108, 8); }
            Art.Round(g, Art.Yellow, 650, 623, 141, 22, 4); Art.Center(g, "E • KIJÁRAT", 720, 628, 12, Art.Ink, true);
            foreach (Player a in w.Players.Where(a => a.Floor == p.Floor)) Art.Person(g, a, a.Id == p.Id, time, true);
        }
    }
}
