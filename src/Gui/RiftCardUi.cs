using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>
    /// Wide-rift card reveal stage.
    ///
    /// The fortune cards are plain mesh planes, not Unity UI, because they have to flip and tilt
    /// in 3D. So their numbers are 3D text (UnityEngine.TextMesh) parented to each card.
    ///
    /// Camera: a perspective camera in front of the cards that renders into its own render
    /// texture with a transparent background.
    /// </summary>
    internal class RiftCardStage : MonoBehaviour
    {
        /// <summary>
        /// Build's kinds and faceNames arrays hold exactly three entries each, indexed by slot, so
        /// this count cannot grow unless they grow with it.
        /// </summary>
        internal const int CardCount = 3;

        // 3 cards laid side by side; 1.3 units per slot keeps a small gap between them.
        private const float CardW = 1.0f;
        private const float CardH = 1.926f;
        private const float CardDepth = 0.06f;
        private const float SlotSpacing = 1.30f;
        private const float SlotY = 0.10f;
        private const float HoverScale = 1.07f;

        // Camera sits in front of the cards (-z).
        private const float CameraDistance = 6f;

        // Selection animation: the chosen card spins SpinTurns full turns while it rises.
        // (-1080 degrees = exactly 3 turns - the card keeps the same look.)
        private const float SpinTurns = 3f;
        private const float SelectSeconds = 1.8f;
        private const float CancelSeconds = 1.0f;
        private const float SelectedScale = 0.96f;
        /// <summary>
        /// Negative z pulls the chosen card 0.6 toward the camera, which sits at z = -6.
        /// </summary>
        private static readonly Vector3 SelectedPos = new Vector3(0f, 0.12f, -0.6f);

        // Kept far up at (30000,30000,30000) rather than near (0,0,0) so the huge objects
        // Valheim keeps at the world origin aren't swallowed by the stage camera's view.
        private static readonly Vector3 Origin = new Vector3(30000f, 30000f, 30000f);

        // Rough matte "fortune card" tan for the body of each card.
        private static readonly Color BodyColor = new Color(0.45f, 0.33f, 0.10f, 1f);
        private static readonly Color NumberColor = new Color(1f, 0.93f, 0.6f, 1f);

        private class Card
        {
            internal Transform Root;
            internal MeshRenderer Front;
            internal MeshRenderer Back;
            internal MeshRenderer Body;     // tan card body
            internal TextMesh[] Numbers;    // [0] = black drop shadow, [1] = gold text
            internal Vector3 Slot;
            internal RiftCardKind Kind;
            internal float Hover;
            internal float Alpha = 1f;
            internal float Yaw; // y axis spin, degrees (only used for code-built cards)

            // AssetBundle 3D card instance. When FromBundle is true the card has its own GO
            // hierarchy with NumberAnchor and an Animator that gets the Select / Cancel triggers;
            // position and scale are still lerped on Root.
            internal bool FromBundle;
            internal Transform Pivot;
            internal Animator Anim;
            internal Material[] BodyMats;
        }

        private Camera _cam;
        private RenderTexture _rt;
        private readonly Card[] _cards = new Card[CardCount];
        private int _selected = -1;
        private bool _animating;
        internal RenderTexture Texture { get { return _rt; } }
        internal bool Animating { get { return _animating; } }
        internal int Selected { get { return _selected; } }
        /// <summary>
        /// Valid only while a card is selected; with _selected at -1 this indexes the array at -1
        /// and throws.
        /// </summary>
        internal RiftCardKind SelectedKind { get { return _cards[_selected].Kind; } }

        internal static RiftCardStage Create(int width, int height)
        {
            GameObject go = new GameObject("JaldaRel_RiftCardStage");
            go.transform.position = Origin;
            UnityEngine.Object.DontDestroyOnLoad(go);
            RiftCardStage stage = go.AddComponent<RiftCardStage>();
            // Each side is clamped to at least 256 pixels, so a request of 100x600 builds a
            // 256x600 texture.
            stage.Build(Mathf.Max(256, width), Mathf.Max(256, height));
            return stage;
        }

        private void Build(int width, int height)
        {
            _rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 4;
            _rt.name = "RiftCardRT";

            GameObject camGo = new GameObject("Camera");
            camGo.transform.SetParent(transform, false);
            camGo.transform.localPosition = new Vector3(0f, 0f, -CameraDistance);
            _cam = camGo.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f); // transparent -> the menu shows through
            _cam.fieldOfView = 30f; // a nearby perspective camera, not an orthographic projection
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 50f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            // A low depth makes this camera render before cameras with a higher depth value.
            _cam.depth = -50f;
            _cam.targetTexture = _rt;

            RiftCardKind[] kinds = new RiftCardKind[] { RiftCardKind.Hp, RiftCardKind.Stamina, RiftCardKind.Eitr };
            string[] faceNames = new string[] { "hp", "sp", "eitr" };
            Shader unlit = null;
            Texture2D back = null;
            for (int i = 0; i < CardCount; i++)
            {
                // Prefer the 3D AssetBundle card.
                _cards[i] = TryBuildBundleCard(i, kinds[i]);
                // A bundle card skips the fallback path. The shader and back texture are looked up
                // lazily, once, and then shared by every code-built card.
                if (_cards[i] != null) continue;
                // Fallback: code-generated mesh card (body cube, front and back planes + 2 number meshes).
                unlit = unlit ?? Shader.Find("Sprites/Default");
                // The back art passes the Hp kind only so that a missing back image still gets a
                // solid colour.
                back = back ?? LoadFaceTexture("back", RiftCardKind.Hp);
                _cards[i] = BuildCard(i, kinds[i], LoadFaceTexture(faceNames[i], kinds[i]), back, unlit);
            }
        }

        // ---- AssetBundle 3D card ------------------------------------------------
        // Tries to instantiate the prefab from the shared bundle. Returns null if the
        // bundle isn't loaded, the prefab isn't found or building it fails, so the caller
        // falls back to the code-generated mesh card.
        private Card TryBuildBundleCard(int index, RiftCardKind kind)
        {
            // Any kind other than Hp or Stamina maps to the Eitr prefab.
            string kindName = kind == RiftCardKind.Hp ? "HP" : kind == RiftCardKind.Stamina ? "SP" : "Eitr";
            GameObject prefab = RiftCardBundle.Get("RiftCard_" + kindName);
            if (prefab == null) return null;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, transform, false);
                go.name = "Card_" + kind.ToString();
                Card card = new Card();
                card.Kind = kind;
                // Centres the row on the stage: indices 0, 1 and 2 give x = -1.3, 0 and 1.3.
                card.Slot = new Vector3((index - (CardCount - 1) * 0.5f) * SlotSpacing, SlotY, 0f);
                card.FromBundle = true;

                card.Root = go.transform;
                card.Root.localPosition = card.Slot;

                // Pivot holds the Animator and NumberAnchor. The card root carries scale and y-up
                // offset for hover; the select / cancel routines also lerp the root.
                card.Pivot = card.Root.Find("Pivot");
                // Find returns null for a missing Pivot, Body or NumberAnchor child. The next call
                // then throws into the catch below, which returns null.
                card.Anim = card.Pivot.GetComponent<Animator>();

                // Body materials carry the card opacity (see SetAlpha).
                MeshRenderer body = card.Pivot.Find("Body").GetComponent<MeshRenderer>();
                body.sortingOrder = 0;
                card.Body = body;
                // Renderer.materials returns per-renderer copies, so fading this body doesn't
                // touch the prefab or the other cards.
                card.BodyMats = body.materials;

                // The two number TextMeshes are children of the anchor.
                Transform anchor = card.Pivot.Find("NumberAnchor");
                card.Numbers = new TextMesh[]
                {
                    MakeNumber(anchor, new Vector3(0.012f, -0.012f, 0.002f), new Color(0f, 0f, 0f, 0.85f)),
                    MakeNumber(anchor, Vector3.zero, NumberColor),
                };
                // Starts at the per-card bonus; RefreshAllNumbers can overwrite it later.
                RefreshNumbers(card, RiftCardBonus.ValuePerCard);
                return card;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiftCard] 번들 카드 생성 실패(" + kindName + ") - 코드 생성 카드를 사용: " + e.Message);
                return null;
            }
        }

        // ---- card geometry ------------------------------------------------------
        // Code-generated card (used when the AssetBundle card is missing): a tan body cube,
        // face art on a front plane, card back on a back plane and two TextMeshes showing
        // the per-card bonus.
        private Card BuildCard(int index, RiftCardKind kind, Texture2D face, Texture2D back, Shader shader)
        {
            Card card = new Card();
            card.Kind = kind;
            // Same slot formula as the bundle card, so both card types line up.
            card.Slot = new Vector3((index - (CardCount - 1) * 0.5f) * SlotSpacing, SlotY, 0f);

            GameObject root = new GameObject("Card_" + kind.ToString());
            root.transform.SetParent(transform, false);
            card.Root = root.transform;
            card.Root.localPosition = card.Slot;

            // Body (tan, between both sides).
            card.Body = MakeMesh("Body", GameObject.CreatePrimitive(PrimitiveType.Cube),
                root.transform, shader, null, BodyColor,
                new Vector3(0f, 0f, 0f), new Vector3(CardW * 0.985f, CardH * 0.99f, CardDepth * 0.8f));

            // "Front" plane carries the face art, "Back" plane the card back; both sit just
            // outside the body, the back one turned around.
            card.Front = MakeMesh("Front", GameObject.CreatePrimitive(PrimitiveType.Quad),
                root.transform, shader, face, Color.white,
                new Vector3(0f, 0f, -CardDepth * 0.5f), new Vector3(CardW, CardH, 1f));
            // The body is 0.8 of CardDepth deep, so its faces sit at ±0.024 and the planes at
            // ±0.03 stay just outside it.
            card.Back = MakeMesh("Back", GameObject.CreatePrimitive(PrimitiveType.Quad),
                root.transform, shader, back, Color.white,
                new Vector3(0f, 0f, CardDepth * 0.5f), new Vector3(CardW, CardH, 1f));
            // A Unity quad is visible only from its -z side. Turning the back plane 180 degrees
            // makes it visible from +z, once the card has turned away.
            card.Back.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // Numbers parked on the lower part of the card face.
            float numY = -0.6695537f;
            // Both numbers sit in front of the face plane at -0.03. The gold one at -0.034 is
            // 0.002 nearer the camera than the shadow, so it draws on top.
            card.Numbers = new TextMesh[]
            {
                MakeNumber(root.transform, new Vector3(0.012f, numY - 0.012f, -(CardDepth * 0.5f + 0.002f)),
                           new Color(0f, 0f, 0f, 0.85f)),
                MakeNumber(root.transform, new Vector3(0f, numY, -(CardDepth * 0.5f + 0.004f)), NumberColor),
            };
            RefreshNumbers(card, RiftCardBonus.ValuePerCard);
            return card;
        }

        private static MeshRenderer MakeMesh(string name, GameObject go, Transform parent, Shader shader, Texture2D tex,
                                             Color color, Vector3 pos, Vector3 scale)
        {
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            // The collider is removed because PickIndex picks by ray and plane maths, not by
            // physics.
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // Each mesh gets its own material. This lets SetAlpha write sharedMaterial.color on
            // one card without fading the others.
            Material m = new Material(shader);
            if (tex != null) m.mainTexture = tex;
            m.color = color;
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        private static TextMesh MakeNumber(Transform parent, Vector3 localPos, Color color)
        {
            GameObject go = new GameObject("Number");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            tm.fontStyle = FontStyle.Bold;
            tm.fontSize = 100;            // rasterization size of the glyph texture atlas
            tm.characterSize = 0.024f;    // world size per unit of font size
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = color;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = tm.font.material; // the font's material carries its glyph page
            return tm;
        }

        /// <summary>Rewrites every card's number from <paramref name="valueOf"/>.</summary>
        internal void RefreshAllNumbers(Func<RiftCardKind, float> valueOf)
        {
            for (int i = 0; i < CardCount; i++) RefreshNumbers(_cards[i], valueOf);
        }

        private static void RefreshNumbers(Card card, Func<RiftCardKind, float> valueOf)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros: 5 shows "+5", 2.5 shows
            // "+2.5" and 1.234 shows "+1.23". Shadow and gold always get the same string.
            string text = "+" + valueOf(card.Kind).ToString("0.##");
            foreach (TextMesh tm in card.Numbers) tm.text = text;
        }

        // Card art comes from the embedded riftcard_<name>.png resources; a solid colour per
        // card kind stands in when the art can't be loaded.
        private static Texture2D LoadFaceTexture(string name, RiftCardKind kind)
        {
            // Bundled card art, streamed straight out of the mod dll.
            try
            {
                Assembly self = typeof(Plugin).Assembly;
                string suffix = ".riftcard_" + name + ".png";
                foreach (string res in self.GetManifestResourceNames())
                {
                    // Manifest resource names carry a namespace and folder prefix, so matching is
                    // by ordinal suffix. The first match that decodes wins; a match that fails to
                    // decode moves on to the next.
                    if (!res.EndsWith(suffix, StringComparison.Ordinal)) continue;
                    using (Stream stream = self.GetManifestResourceStream(res))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                        // PNG's size.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tex.wrapMode = TextureWrapMode.Clamp;
                        if (LoadPng(tex, ms.ToArray())) return tex;
                    }
                }
                Plugin.Log.LogWarning("[RiftCard] 카드 이미지 리소스를 찾을 수 없음: " + suffix);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiftCard] 카드 이미지 로드 실패 (" + name + "): " + e.Message);
            }
            // Per-kind solid colours keep the three cards apart when their art is missing.
            Color c = kind == RiftCardKind.Hp ? new Color(0.6f, 0.1f, 0.1f, 1f)
                    : (kind == RiftCardKind.Stamina ? new Color(0.7f, 0.55f, 0.1f, 1f) : new Color(0.1f, 0.3f, 0.7f, 1f));
            return SolidTexture(c);
        }

        // UnityEngine.ImageConversion.LoadImage lives in the separate
        // UnityEngine.ImageConversionModule, which isn't referenced directly. Resolve it
        // by reflection once and cache the MethodInfo.
        private static System.Reflection.MethodInfo _loadImage;

        private static bool LoadPng(Texture2D tex, byte[] data)
        {
            // Only a successful lookup is cached. A failed one throws on every call, and
            // LoadFaceTexture catches that and falls back to a solid colour.
            if (_loadImage == null)
            {
                // Type.GetType returns null instead of throwing when the module isn't loaded,
                // hence the null-conditional.
                Type conversion = Type.GetType(
                    "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = conversion?.GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (_loadImage == null)
                    throw new MissingMethodException("UnityEngine.ImageConversion.LoadImage");
            }
            // The third argument, markNonReadable, drops the CPU copy of the pixels after upload,
            // so the texture can't be read back afterwards.
            return (bool)_loadImage.Invoke(null, new object[] { tex, data, true });
        }

        private static Texture2D SolidTexture(Color c)
        {
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color[] px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // ---- hover / selection --------------------------------------------------
        /// <summary>Card index under the mouse (screen coords, origin bottom-left), or -1.</summary>
        internal int PickIndex(Vector3 mouse)
        {
            // No picking once a card is chosen or while an animation runs, so hover stays off
            // while the choice is shown.
            if (_selected >= 0 || _animating || _cam == null) return -1;
            Ray ray = _cam.ScreenPointToRay(mouse);
            for (int i = 0; i < CardCount; i++)
            {
                Transform card = _cards[i].Root;
                // Use the card's actual facing direction and scale, not local +z: code-built cards
                // turn on their own Yaw, so root +z is only the starting face.
                Plane plane = new Plane(card.forward, card.position);
                float t;
                if (!plane.Raycast(ray, out t)) continue;
                // Converts the hit point into card space and checks it against half the size times
                // the scale. A hovered card at 1.07 accepts |x| up to 0.535. Cards are scanned
                // left to right and the first hit wins.
                Vector3 local = Quaternion.Inverse(card.rotation) * (ray.GetPoint(t) - card.position);
                if (Mathf.Abs(local.x) <= CardW * 0.5f * card.localScale.x &&
                    Mathf.Abs(local.y) <= CardH * 0.5f * card.localScale.y) return i;
            }
            return -1;
        }

        internal void SetHover(int index)
        {
            for (int i = 0; i < CardCount; i++)
                _cards[i].Hover = Mathf.MoveTowards(_cards[i].Hover, i == index ? 1f : 0f, Time.unscaledDeltaTime * 6f);
        }

        internal void Select(int index, Action onDone)
        {
            // Ignored during an animation, when a card is already chosen, or for an out-of-range
            // index.
            if (_animating || _selected >= 0 || index < 0 || index >= CardCount) return;
            _selected = index;
            // Bundle cards spin through their Animator; code-built cards spin through Yaw in
            // SelectRoutine.
            if (_cards[index].FromBundle) _cards[index].Anim.SetTrigger("Select");
            StartCoroutine(SelectRoutine(onDone));
        }

        internal void Cancel(Action onDone)
        {
            // Without a selection there is nothing to undo. A Cancel during the select animation
            // is dropped, not queued.
            if (_animating || _selected < 0) return;
            if (_cards[_selected].FromBundle) _cards[_selected].Anim.SetTrigger("Cancel");
            StartCoroutine(CancelRoutine(onDone));
        }

        private IEnumerator SelectRoutine(Action onDone)
        {
            _animating = true;
            Card c = _cards[_selected];
            // Starts from wherever hover left the card, so the scale can begin as high as 1.07.
            Vector3 fromPos = c.Root.localPosition;
            float fromScale = c.Root.localScale.x;
            for (float t = 0f; t < SelectSeconds; t += Time.unscaledDeltaTime)
            {
                // Halfway through, k = 0.5 gives move = 0.875, so most of the travel and the fade
                // happen early.
                float k = Mathf.Clamp01(t / SelectSeconds);
                float move = 1f - Mathf.Pow(1f - k, 3f); // ease-out-cubic for position/scale
                float spin = Mathf.SmoothStep(0f, 1f, k);
                c.Root.localPosition = Vector3.Lerp(fromPos, SelectedPos, move);
                c.Root.localScale = Vector3.one * Mathf.Lerp(fromScale, SelectedScale, move);
                if (!c.FromBundle) c.Yaw = -(SpinTurns * 360f) * spin; // code cards still spin via Yaw
                for (int i = 0; i < CardCount; i++) if (i != _selected) SetAlpha(_cards[i], 1f - move);
                yield return null;
            }
            // The snap covers the shortfall of the last frame, since t rarely lands exactly on
            // SelectSeconds. Resetting Yaw to 0 is invisible because -1080 degrees is the same
            // pose.
            c.Root.localPosition = SelectedPos;
            c.Root.localScale = Vector3.one * SelectedScale;
            c.Yaw = 0f;
            for (int i = 0; i < CardCount; i++) if (i != _selected) SetAlpha(_cards[i], 0f);
            // _animating is cleared before onDone, so the callback may call Cancel straight away.
            _animating = false;
            if (onDone != null) onDone();
        }

        private IEnumerator CancelRoutine(Action onDone)
        {
            _animating = true;
            Card c = _cards[_selected];
            Vector3 fromPos = c.Root.localPosition;
            float fromScale = c.Root.localScale.x;
            for (float t = 0f; t < CancelSeconds; t += Time.unscaledDeltaTime)
            {
                float k = Mathf.Clamp01(t / CancelSeconds);
                float move = Mathf.SmoothStep(0f, 1f, k);
                c.Root.localPosition = Vector3.Lerp(fromPos, c.Slot, move);
                c.Root.localScale = Vector3.one * Mathf.Lerp(fromScale, 1f, move);
                if (!c.FromBundle) c.Yaw = 360f * move; // one full spin on the way back
                // The other cards fade back in along the same SmoothStep curve.
                for (int i = 0; i < CardCount; i++) if (i != _selected) SetAlpha(_cards[i], move);
                yield return null;
            }
            c.Root.localPosition = c.Slot;
            c.Root.localScale = Vector3.one;
            // 360 degrees equals 0 degrees, so this snap doesn't jump.
            c.Yaw = 0f;
            // Every card, the chosen one included, goes back to full opacity.
            for (int i = 0; i < CardCount; i++) SetAlpha(_cards[i], 1f);
            // _selected is cleared before onDone, so the callback sees no selection and may call
            // Select again.
            _selected = -1;
            _animating = false;
            if (onDone != null) onDone();
        }

        private static void SetAlpha(Card card, float a)
        {
            card.Alpha = a;
            if (card.FromBundle)
            {
                // Bundle card materials are per-instance (Renderer.materials) with a _Color property.
                foreach (Material m in card.BodyMats)
                {
                    Color c = m.GetColor("_Color");
                    c.a = a;
                    m.SetColor("_Color", c);
                }
            }
            else
            {
                // Each of these renderers owns the material MakeMesh created, so writing
                // sharedMaterial changes only this card.
                foreach (MeshRenderer mr in new[] { card.Front, card.Back, card.Body })
                {
                    Color c = mr.sharedMaterial.color;
                    c.a = a;
                    mr.sharedMaterial.color = c;
                }
            }
            for (int i = 0; i < card.Numbers.Length; i++)
            {
                Color nc = card.Numbers[i].color;
                // The shadow keeps its base alpha of 0.85, so at a = 0.5 it shows at 0.425 while
                // the gold text shows at 0.5.
                nc.a = (i == 0 ? 0.85f : 1f) * a;
                card.Numbers[i].color = nc;
            }
        }

        // ---- per-frame orientation ---------------------------------------------
        private void LateUpdate()
        {
            if (_cam == null) return;
            for (int i = 0; i < CardCount; i++)
            {
                Card c = _cards[i];

                // Hover bob + scale (skip the selected card; its routines move the root directly).
                if (_selected < 0 || c != _cards[_selected])
                {
                    float s = 1f + (HoverScale - 1f) * c.Hover;
                    c.Root.localScale = Vector3.one * s;
                    Vector3 lp = c.Slot;
                    lp.y += 0.05f * c.Hover;
                    // Non-selected cards hold their position during an animation, though their
                    // scale still follows Hover.
                    if (!_animating) c.Root.localPosition = lp;
                }

                // Rotation is rewritten from Yaw every frame. Bundle cards keep Yaw at 0, so only
                // their Pivot turns, driven by the Animator.
                c.Root.localRotation = Quaternion.Euler(0f, c.Yaw, 0f);

                // Which face is toward the camera (camera at -z, so the -z face looks at it).
                Transform flipRoot = c.Pivot != null ? c.Pivot : c.Root;
                Vector3 faceNormal = flipRoot.rotation * Vector3.back;
                // A positive dot means the -z face points toward the camera.
                bool facingCamera = Vector3.Dot(faceNormal, _cam.transform.position - c.Root.position) > 0f;
                bool artFront = facingCamera;

                c.Body.sortingOrder = 0;
                if (!c.FromBundle)
                {
                    // Sorting order sets draw order among these renderers: the plane facing the
                    // camera gets 2, so it draws over the far plane and the body.
                    c.Front.sortingOrder = artFront ? 2 : 1;
                    c.Back.sortingOrder = artFront ? 1 : 2;
                }
                // Numbers sort above the art planes; hidden when the card faces away or has faded out.
                foreach (TextMesh tm in c.Numbers)
                {
                    MeshRenderer mr = tm.GetComponent<MeshRenderer>();
                    mr.enabled = facingCamera && c.Alpha > 0.01f;
                    mr.sortingOrder = 5;
                }
            }
        }

        private void OnDestroy()
        {
            // The texture is detached from the camera first, so the camera never renders into a
            // released target.
            if (_cam != null) _cam.targetTexture = null;
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
        }
    }

    /// <summary>
    /// Plate glow for one wide-rift card button on the UGUI draw path (not 3D text).
    /// Hover and keyboard focus brighten the plate and show a soft outer glow; pressing
    /// shrinks and darkens it.
    /// </summary>
    internal class RiftCardButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        internal Image Plate;
        internal Image Glow;
        internal Color GlowColor = new Color(1f, 0.82f, 0.40f, 1f);

        private bool _hover;
        private bool _down;
        private bool _focus;
        private float _glow;
        private float _scale = 1f;

        private const float GlowSpeed = 7f;
        private const float ScaleSpeed = 14f;

        internal void SetFocused(bool focused) => _focus = focused;
        private void OnDisable()
        {
            // Pointer exit and up events don't arrive while the button is disabled, so without
            // this reset a re-enabled button could come back lit or pressed.
            _hover = _down = _focus = false;
            _glow = 0f;
            _scale = 1f;
            transform.localScale = Vector3.one;
            if (Glow != null) { Color c = GlowColor; c.a = 0f; Glow.color = c; }
            if (Plate != null) Plate.color = Color.white;
        }

        public void OnPointerEnter(PointerEventData e) => _hover = true;
        /// <summary>
        /// Leaving while pressed also ends the press, so the button doesn't stay shrunk.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _hover = false; _down = false; }
        public void OnPointerDown(PointerEventData e) => _down = true;
        public void OnPointerUp(PointerEventData e) => _down = false;

        private void Update()
        {
            // Focus outranks hover: full glow for focus, 0.75 for hover alone. At 7 per second the
            // glow goes from 0 to 1 in about 0.14 s.
            float target = _focus ? 1f : (_hover ? 0.75f : 0f);
            _glow = Mathf.MoveTowards(_glow, target, GlowSpeed * Time.unscaledDeltaTime);
            float targetScale = _down ? 0.96f : ((_hover || _focus) ? 1.04f : 1f);
            // The clamp makes a long frame snap to the target instead of overshooting. At 60 fps
            // each frame closes about 23% of the gap; z scale stays 1.
            _scale = Mathf.Lerp(_scale, targetScale, Mathf.Clamp01(ScaleSpeed * Time.unscaledDeltaTime));
            transform.localScale = new Vector3(_scale, _scale, 1f);

            if (Glow != null)
            {
                Color c = GlowColor; c.a = _glow * 0.9f;
                Glow.color = c;
            }
            if (Plate != null)
            {
                // A press overrides the glow and darkens the plate to 0.78; otherwise brightness
                // rises from 1 to 1.2 with the glow.
                float brightness = _down ? 0.78f : Mathf.Lerp(1f, 1.20f, _glow);
                Plate.color = new Color(brightness, brightness, brightness, 1f);
            }
        }
    }

    internal static class RiftCardFont
    {
        private static Font _game;
        private static bool _searched;
        private static Font _arial;

        /// <summary>
        /// A font that can draw <paramref name="sample"/> (its first character decides). Searches the
        /// loaded fonts once and reuses Valheim's own bold serif (AveriaSerifLibre-Bold) when it has
        /// the glyphs; otherwise falls back to the Unity Arial built-in.
        /// </summary>
        internal static Font Get(string sample)
        {
            if (!_searched)
            {
                // The flag is set before searching, so a failed or empty search is never repeated,
                // and a font loaded after the first call is never found.
                _searched = true;
                try
                {
                    Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                    foreach (Font f in all)
                    {
                        if (f == null) continue;
                        if (f.name.IndexOf("AveriaSerifLibre-Bold", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        _game = f;
                        break;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[RiftCard] 게임 글꼴 검색 실패(Arial 사용): " + e.Message); }
            }
            // Only the first character is tested; a null or empty sample always gets Arial.
            if (_game != null && !string.IsNullOrEmpty(sample) && _game.HasCharacter(sample[0])) return _game;
            if (_arial == null) _arial = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _arial;
        }
    }
}
