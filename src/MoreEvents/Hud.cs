/*
 * Runs the event logic each frame, applies damage, and draws the event on screen. Update ticks Net
 * and Director, then applies damage to the local player while they stand outside the safe circle.
 * LateUpdate draws the banner and screen-space markers for whatever state Visible returns. Both
 * catch exceptions and pass them to LogOnce, which logs at most one every ten seconds. Draw builds
 * the UI lazily, resets the pool counters, takes Images from the pools through Segment and
 * IconImage, and lets HideUnused deactivate whatever the previous frame used but this one did not.
 * CursedDamage sets outsideSafe, which the later LateUpdate reads to change the banner line.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MoreEvents
{
    /// <summary>
    /// The HUD and the damage for event shapes. Ring edges are short Image bars drawn between projected
    /// ground points. Banner on top. The event clock counts down.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Width of the banner panel, reused for the accent strip along its top edge.
        /// </summary>
        const float BannerWidth = 600f;
        /// <summary>
        /// Seconds a won or failed result stays visible after the last received state.
        /// </summary>
        const float ResultSeconds = 6f;
        /// <summary>
        /// Seconds a live state stays visible without a fresh update before the HUD hides it.
        /// </summary>
        const float StaleSeconds = 3f;

        /// <summary>
        /// Filled by Build and null until it first succeeds.
        /// </summary>
        GameObject bannerCanvas, worldCanvas, panel;
        RectTransform panelRt, barBg, barFill;
        TMPro.TextMeshProUGUI title, timer, line;
        Image accentLine;

        // ring segments and icons are a small pool reused each frame (positions don't need any GC).
        readonly System.Collections.Generic.List<Image> segments = new System.Collections.Generic.List<Image>();
        readonly System.Collections.Generic.List<Image> icons = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Count of pooled Images handed out during the current Draw.
        /// </summary>
        int segUsed, iconUsed;
        /// <summary>
        /// Count left active after the previous frame, so only pool entries at or past this index
        /// need reactivating.
        /// </summary>
        int segShown, iconShown;

        const int CircleSteps = 48;
        /// <summary>
        /// Holds one point more than the step count because the ring loop includes i == steps,
        /// which repeats the starting angle and closes the ring.
        /// </summary>
        readonly Vector3[] pts = new Vector3[CircleSteps + 1];

        /// <summary>
        /// Pointer constructor used by the IL2CPP interop to wrap the native object.
        /// </summary>
        public Hud(System.IntPtr ptr) : base(ptr) { }

        void Update()
        {
            try
            {
                Net.Tick();
                Director.Tick();
                // Runs in Update, before LateUpdate's Draw, so outsideSafe is already current when
                // the banner text is chosen.
                CursedDamage();
            }
            catch (System.Exception ex) { LogOnce(ex); }
        }

        void LateUpdate()
        {
            try { Draw(); }
            catch (System.Exception ex) { LogOnce(ex); }
        }

        float nextErrorLog;

        void LogOnce(System.Exception ex)
        {
            // Errors arriving within the window are dropped, not queued; unscaled time keeps the
            // window real-time when the game's time scale changes.
            if (Time.unscaledTime < nextErrorLog) return;
            nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Events: {ex}");
        }

        /// <summary>What the HUD may show: live, from someone actually in a game, and not long gone quiet.</summary>
        static EventState Visible()
        {
            var s = Net.Current;
            // Nothing is shown without a state or while Game.Listening is false.
            if (s == null || !Game.Listening) return null;

            var age = Time.unscaledTime - Net.ReceivedAt;
            // Example: a result received at t=100 stays visible until t=106, but a live state
            // received then disappears after t=103 if no newer one arrives.
            if (s.Phase == Director.PhaseLive && age > StaleSeconds) return null;
            if (s.Phase != Director.PhaseLive && age > ResultSeconds) return null;
            return s;
        }

        /// <summary>Drain the living local player while outside the safe circle.</summary>
        float nextDamage;
        /// <summary>
        /// Cleared at the start of every CursedDamage and set only once a living local player is
        /// found outside the live safe ring.
        /// </summary>
        bool outsideSafe;

        void CursedDamage()
        {
            // Reset before any early return, so a non-live state or a dead player puts the normal
            // line back on the banner.
            outsideSafe = false;
            var s = Visible();
            if (s == null || s.Phase != Director.PhaseLive) return;

            Marker safe = null;
            // Only the first Safe marker is used; any others are ignored.
            foreach (var m in s.Markers) if (m.Kind == MarkerKind.Safe) { safe = m; break; }
            if (safe == null) return;

            var p = Game.LocalPlayer();
            if (p == null) return;
            var health = Game.HealthOf(p);
            if (health == null || health.IsHealthZero()) return;

            // Distance equal to the radius still counts as inside.
            if (Game.FlatDistance(Game.PositionOf(p), safe.Pos) <= safe.Radius) return;
            outsideSafe = true;

            // Ticks on scaled time, so no damage is dealt while the game's time scale is zero; the
            // first tick outside lands at once if the last one is already past due.
            if (Time.time < nextDamage) return;
            nextDamage = Time.time + 0.5f;

            // Dps is a percentage of max health per second, halved for the half-second tick.
            // Example: MaxHealth 200 with Dps 10 gives 200*10/100*0.5 = 10 per tick, 20 per
            // second. A zero or negative Dps deals nothing.
            var amount = health.MaxHealth * safe.Dps / 100f * 0.5f;
            if (amount <= 0f) return;

            var info = new TakeDamageOnLevelUpCurseDamageInfo();
            // A failure while setting Damage is ignored, and RemoveHealth still gets the amount
            // directly.
            try { info.Damage = amount; } catch { }
            health.RemoveHealth(amount, info, false);
        }

        // ---- drawing ---------------------------------------------------------------------------

        void Draw()
        {
            // Reset before the early return, so HideUnused deactivates everything the last frame
            // drew when nothing is visible.
            segUsed = iconUsed = 0;

            var s = Visible();
            if (s == null)
            {
                if (panel != null && panel.activeSelf) panel.SetActive(false);
                HideUnused();
                return;
            }
            // Build fails only when no font can be found; nothing is drawn that frame and the next
            // Draw tries again.
            if (!Build()) return;

            DrawBanner(s);

            // Markers are only drawn while the event runs.
            var cam = Camera.main;
            // Without a main camera the banner still shows, but no rings or icons are drawn.
            if (cam != null && s.Phase == Director.PhaseLive) DrawMarkers(s, cam);

            HideUnused();
        }

        void DrawBanner(EventState s)
        {
            if (!panel.activeSelf) panel.SetActive(true);

            // Green/red for won/lost, the event's own accent while it runs.
            var accent = s.Phase == Director.PhaseWon ? new Color(0.45f, 1f, 0.45f)
                       : s.Phase == Director.PhaseEnded ? new Color(1f, 0.35f, 0.3f)
                       : s.Accent;

            title.color = accent;
            accentLine.color = accent;

            if (s.Phase == Director.PhaseLive)
            {
                title.text = s.Title.ToUpperInvariant();
                line.text = outsideSafe ? "<color=#FF6060>Outside the safe circle! Get back in!</color>" : s.Line;
                // Example: 125.7 seconds shows as "2:05"; a negative Timer hides the clock, and
                // under ten seconds it turns red.
                timer.text = s.Timer >= 0f ? $"{(int)(s.Timer / 60f)}:{(int)(s.Timer % 60f):00}" : "";
                timer.color = s.Timer >= 0f && s.Timer < 10f ? new Color(1f, 0.4f, 0.35f) : Color.white;
            }
            else
            {
                title.text = s.Title.ToUpperInvariant() + (s.Phase == Director.PhaseWon ? "  COMPLETE!" : "  FAILED");
                line.text = s.Result;
                timer.text = "";
            }

            // The bar shows only while live and when Progress is non-negative. Fill width is the
            // background minus a 2-pixel inset on each side, times the clamped progress: 456*0.5 =
            // 228 at half progress.
            var fill = s.Phase == Director.PhaseLive && s.Progress >= 0f;
            barBg.gameObject.SetActive(fill);
            if (fill)
                barFill.sizeDelta = new Vector2(
                    (barBg.sizeDelta.x - 4f) * Mathf.Clamp01(s.Progress), barBg.sizeDelta.y - 4f);

            // The panel grows from 84 to 104 to make room for the bar.
            panelRt.sizeDelta = new Vector2(BannerWidth, fill ? 104f : 84f);
        }

        void DrawMarkers(EventState s, Camera cam)
        {
            // Scales sizes on the unscaled overlay canvas by screen height: 1080 gives 1, 720
            // gives 0.667, and anything under 648 stays at 0.6.
            var ui = Mathf.Max(0.6f, Screen.height / 1080f);
            Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject> spawned = null;
            // The spawned-object table is fetched at most once per Draw, on the first Follow
            // marker; looked stops retries even when the fetch threw.
            bool looked = false;

            foreach (var m in s.Markers)
            {
                switch (m.Kind)
                {
                    case MarkerKind.Ring:
                        Circle(cam, m.Pos, m.Radius, m.Color, 3f * ui);
                        if (!string.IsNullOrEmpty(m.Icon)) Icon(cam, m.Pos + Vector3.up * 2.5f, m.Icon, m.Color, ui);
                        break;
                    case MarkerKind.Safe:
                        Circle(cam, m.Pos, m.Radius, m.Color, 5f * ui);
                        // A safe zone gets a thick ring plus a fainter one 0.6 units further out.
                        Circle(cam, m.Pos, m.Radius + 0.6f, new Color(m.Color.r, m.Color.g, m.Color.b, 0.35f), 3f * ui);
                        break;
                    case MarkerKind.Icon:
                        Icon(cam, m.Pos, m.Icon, m.Color, ui);
                        break;
                    case MarkerKind.Follow:
                        // If this throws, spawned stays null and every Follow marker is skipped
                        // this frame.
                        if (!looked) { looked = true; try { spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects; } catch { } }
                        NetworkObject no = null;
                        // A NetId not present in the spawned table skips the marker.
                        try { if (spawned == null || !spawned.TryGetValue(m.NetId, out no)) break; }
                        catch { break; }
                        if (!Game.Alive(no)) break;
                        var t = no.transform.position;
                        // A following mark may carry a radius drawn around it.
                        if (m.Radius > 0f) Circle(cam, t, m.Radius, m.Color, 3f * ui);
                        Icon(cam, t + Vector3.up * 3.2f, m.Icon, m.Color, ui);
                        break;
                }
            }
        }

        void Circle(Camera cam, Vector3 centre, float radius, Color color, float thickness)
        {
            var cs = cam.WorldToScreenPoint(centre);
            var es = cam.WorldToScreenPoint(centre + new Vector3(radius, 0, 0));
            var pixPerRadius = new Vector2(es.x - cs.x, es.y - cs.y).magnitude;
            // Aims for about 18 screen pixels per segment. Example: a radius projecting to 100
            // pixels gives a circumference near 628 and so 35 steps; the result is kept between 12
            // and 48 so the pts array is never overrun.
            var steps = Mathf.Clamp(Mathf.RoundToInt(pixPerRadius * Mathf.PI * 2f / 18f), 12, CircleSteps);

            for (int i = 0; i <= steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                // Lifts each point 0.15 units above the centre height.
                pts[i] = cam.WorldToScreenPoint(centre + new Vector3(Mathf.Cos(a) * radius, 0.15f, Mathf.Sin(a) * radius));
            }

            for (int i = 0; i < steps; i++)
            {
                var p0 = pts[i];
                var p1 = pts[i + 1];
                // A non-positive z means the point is behind the camera, where its projection is
                // not usable.
                if (p0.z <= 0 || p1.z <= 0) continue;
                // Skipped only when both ends lie beyond the 50-pixel margin.
                if (Offscreen(p0) && Offscreen(p1)) continue;

                var seg = Segment();
                var rt = seg.rectTransform;
                var d = new Vector2(p1.x - p0.x, p1.y - p0.y);

                // The centre pivot places the bar at the midpoint; adding half the thickness to
                // its length overlaps neighbours so the joints show no gaps.
                rt.anchoredPosition = new Vector2((p0.x + p1.x) * 0.5f, (p0.y + p1.y) * 0.5f);
                rt.sizeDelta = new Vector2(d.magnitude + thickness * 0.5f, thickness);
                rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                seg.color = color;
            }
        }

        static bool Offscreen(Vector3 p)
        {
            // Allows a 50-pixel margin around the screen before a point counts as off it.
            return p.x < -50 || p.y < -50 || p.x > Screen.width + 50 || p.y > Screen.height + 50;
        }

        void Icon(Camera cam, Vector3 world, string name, Color color, float ui)
        {
            var sprite = Icons.Get(name);
            if (sprite == null) return;

            var screen = cam.WorldToScreenPoint(world);
            var behind = screen.z < 0;
            // Mirroring a point behind the camera makes the clamp below pin the icon to the screen
            // edge on the side the target lies.
            if (behind) { screen.x = Screen.width - screen.x; screen.y = Screen.height - screen.y; }

            var size = 40f * ui;
            // Clamped icons are drawn smaller (30 against 38) and at 0.75 alpha.
            var clamped = behind || screen.x < size || screen.y < size ||
                          screen.x > Screen.width - size || screen.y > Screen.height - size;

            // Keeps the icon centre at least 40*ui pixels from every edge.
            screen.x = Mathf.Clamp(screen.x, size, Screen.width - size);
            screen.y = Mathf.Clamp(screen.y, size, Screen.height - size);

            var img = IconImage();
            img.sprite = sprite;
            img.color = clamped ? new Color(color.r, color.g, color.b, 0.75f) : color;

            var rt = img.rectTransform;
            rt.anchoredPosition = new Vector2(screen.x, screen.y);

            var drawn = (clamped ? 30f : 38f) * ui;
            // Height follows the sprite's aspect: a 64x32 sprite at 38 wide becomes 38x19.
            rt.sizeDelta = new Vector2(drawn, drawn * sprite.rect.height / sprite.rect.width);
        }

        // ---- pool + UI construction ------------------------------------------------------------

        Image Segment()
        {
            if (segUsed < segments.Count)
            {
                var s = segments[segUsed];
                // Entries below segShown are still active from last frame, so SetActive is only
                // called on ones HideUnused turned off.
                if (segUsed >= segShown) s.gameObject.SetActive(true);
                segUsed++;
                return s;
            }

            var go = new GameObject("Seg");
            // New segments are parented to the world canvas and start active.
            go.transform.SetParent(worldCanvas.transform, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;

            // Anchored at the bottom-left corner of an unscaled overlay canvas, so positions and sizes
            // are screen pixels.
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            segments.Add(img);
            segUsed++;
            return img;
        }

        Image IconImage()
        {
            if (iconUsed < icons.Count)
            {
                var i = icons[iconUsed];
                if (iconUsed >= iconShown) i.gameObject.SetActive(true);
                iconUsed++;
                // Moving the icon to the end of the sibling list draws it above ring segments
                // added to the pool after it.
                i.transform.SetAsLastSibling();
                return i;
            }

            var go = new GameObject("Icon");
            go.transform.SetParent(worldCanvas.transform, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;

            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            icons.Add(img);
            iconUsed++;
            return img;
        }

        void HideUnused()
        {
            // Deactivates only the range used last frame but not this one; entries already
            // inactive are not touched again.
            for (int i = segUsed; i < segShown && i < segments.Count; i++)
                if (segments[i] != null) segments[i].gameObject.SetActive(false);
            for (int i = iconUsed; i < iconShown && i < icons.Count; i++)
                if (icons[i] != null) icons[i].gameObject.SetActive(false);

            // Records this frame's counts so the next frame knows which pooled Images are active.
            segShown = segUsed;
            iconShown = iconUsed;
        }

        bool Build()
        {
            // Rebuilds both canvases when Game.Alive rejects either the panel or the world canvas.
            if (Game.Alive(panel) && Game.Alive(worldCanvas)) return true;

            // Borrow the font of any text already in the scene, else TextMeshPro's default.
            TMPro.TMP_FontAsset font = null;
            try
            {
                var existing = Object.FindObjectOfType<TMPro.TextMeshProUGUI>();
                if (existing != null) font = existing.font;
                if (font == null) font = TMPro.TMP_Settings.defaultFontAsset;
            }
            catch { }
            if (font == null) return false;

            // The pools are emptied so later segments and icons are created under the new world
            // canvas.
            segments.Clear();
            icons.Clear();
            segShown = iconShown = 0;

            // Overlay canvas for rings and icons, sorted beneath the banner.
            worldCanvas = new GameObject("MoreEvents_World");
            // Keeps the canvas across scene loads.
            Object.DontDestroyOnLoad(worldCanvas);
            // This canvas has no CanvasScaler, so the ui factor in DrawMarkers handles scaling.
            var wc = worldCanvas.AddComponent<Canvas>();
            wc.renderMode = RenderMode.ScreenSpaceOverlay;
            wc.sortingOrder = -1;

            bannerCanvas = new GameObject("MoreEvents_Banner");
            Object.DontDestroyOnLoad(bannerCanvas);
            var canvas = bannerCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 450;

            var scaler = bannerCanvas.AddComponent<CanvasScaler>();
            // Banner layout is authored for 1920x1080 and scaled by a blend weighted equally
            // between width and height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            panel = new GameObject("Panel");
            panelRt = panel.AddComponent<RectTransform>();
            panel.transform.SetParent(bannerCanvas.transform, false);
            // Anchored and pivoted at the top centre, then placed 200 units below the top edge.
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 1f);
            panelRt.pivot = new Vector2(0.5f, 1f);
            panelRt.anchoredPosition = new Vector2(0, -200);
            panelRt.sizeDelta = new Vector2(BannerWidth, 104f);

            var bg = panel.AddComponent<Image>();
            bg.color = new Color(0.06f, 0.04f, 0.12f, 0.78f);
            bg.raycastTarget = false;

            accentLine = Child<Image>("Accent", panel.transform, new Vector2(0, 0), new Vector2(BannerWidth, 3f), new Vector2(0.5f, 1f));
            accentLine.raycastTarget = false;

            title = Text("Title", font, 26f, TMPro.FontStyles.Bold, new Vector2(0, -8), new Vector2(480f, 34f), TMPro.TextAlignmentOptions.Center);
            timer = Text("Timer", font, 24f, TMPro.FontStyles.Bold, new Vector2(250, -9), new Vector2(90f, 32f), TMPro.TextAlignmentOptions.Right);
            line = Text("Line", font, 18f, TMPro.FontStyles.Normal, new Vector2(0, -44), new Vector2(570f, 26f), TMPro.TextAlignmentOptions.Center);

            barBg = Child<Image>("Bar", panel.transform, new Vector2(0, -76), new Vector2(460f, 14f), new Vector2(0.5f, 1f)).rectTransform;
            barBg.GetComponent<Image>().color = new Color(0, 0, 0, 0.6f);

            // The fill is anchored to the bar's top-left corner, inset by 2, and starts at zero
            // width until DrawBanner sizes it.
            var fill = Child<Image>("Fill", barBg, new Vector2(2, -2), new Vector2(0, 10f), new Vector2(0, 1f));
            fill.color = new Color(1f, 0.85f, 0.35f, 0.95f);
            barFill = fill.rectTransform;
            barFill.anchorMin = barFill.anchorMax = new Vector2(0, 1f);

            // Starts hidden; DrawBanner shows it when there is a state to display.
            panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// The pivot's x follows the anchor and its y sits at the top, so pos offsets are measured
        /// down from the parent's top edge.
        /// </summary>
        static T Child<T>(string name, Transform parent, Vector2 pos, Vector2 size, Vector2 anchor) where T : Component
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(anchor.x, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var c = go.AddComponent<T>();
            // Turning off raycast targets keeps the overlay from blocking clicks on the game UI.
            if (c is Graphic g) g.raycastTarget = false;
            return c;
        }

        TMPro.TextMeshProUGUI Text(string name, TMPro.TMP_FontAsset font, float size, TMPro.FontStyles style, Vector2 pos, Vector2 box, TMPro.TextAlignmentOptions align)
        {
            // Always parented to the panel, so it may only be called after Build has created the
            // panel.
            var t = Child<TMPro.TextMeshProUGUI>(name, panel.transform, pos, box, new Vector2(0.5f, 1f));
            t.font = font;
            t.fontSize = size;
            t.fontStyle = style;
            t.alignment = align;
            // Long text spills past its box instead of wrapping onto further lines.
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;
            t.richText = true;
            t.color = Color.white;
            t.outlineWidth = 0.15f;
            t.outlineColor = new Color32(0, 0, 0, 200);
            return t;
        }
    }
}
