/*
 * Runs an in-game pixel editor for one PNG file, drawn with immediate-mode GUI each time Draw is
 * called. Open resets all editor state, calls GameplayFreeze.SetUserWantsFreeze(true), sizes the
 * window to the screen and decodes the file into a readable texture. Draw runs the split, canvas,
 * color-wheel and window-drag handlers in screen space first, then draws the panels inside a GUI
 * group, so the handlers can consume events before any control sees them. Canvas tools write the
 * texture's CPU pixels, CommitPaintFrame applies them and pushes a live preview through
 * SpriteService, and full-pixel snapshots give undo and redo. Closing with unsaved edits goes
 * through a modal save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    internal sealed class PngEditorWindow
    {
        private const float TitleBarHeight = 56f;
        private const float PauseBtnWidth = 56f;
        private const float CloseBtnSize = 48f;
        /// <summary>
        /// Margins are fractions of the screen size, so on a 1920x1080 screen the window starts at
        /// about (76.8, 54) and is about 1766 by 972 pixels.
        /// </summary>
        private const float ScreenMarginRatioX = 0.04f;
        private const float ScreenMarginRatioY = 0.05f;
        private const float ContentPad = 16f;
        private const float SplitHandleSize = 18f;
        private const float SplitGrabWidth = 28f;
        private const float SplitLineWidth = 3f;
        /// <summary>
        /// The divider may only move between 18% and 82% of the content width, so neither the tools
        /// panel nor the canvas can be dragged shut.
        /// </summary>
        private const float MinSplitRatio = 0.18f;
        private const float MaxSplitRatio = 0.82f;
        /// <summary>
        /// MinZoom and MaxZoom bound manual zoom by wheel or buttons. MaxFitZoom caps only the
        /// automatic fit, so a tiny sprite is not blown up past 16x when the file is opened or the
        /// view is reset.
        /// </summary>
        private const float MinZoom = 0.05f;
        private const float MaxZoom = 64f;
        private const float MaxFitZoom = 16f;
        private const float ViewportPad = 8f;
        /// <summary>
        /// Base of the exponential wheel zoom: one normalized wheel step scales zoom by 1.04 in or
        /// out.
        /// </summary>
        private const float ScrollZoomPower = 1.04f;
        private const int CheckerCellPx = 8;
        private const float ColorPanelWidth = 228f;
        private const int ColorWheelSize = 120;
        private const int ColorWheelFullscreenSize = 320;
        /// <summary>
        /// Each undo step holds a full copy of the texture's pixels. A 64x64 sprite needs 16 KB per
        /// step, so 40 steps come to about 640 KB.
        /// </summary>
        private const int MaxUndoSteps = 40;

        /// <summary>
        /// These textures are static and shared by every window. They are built once on first use
        /// and marked HideAndDontSave, so they outlive any one editor session.
        /// </summary>
        private static Texture2D _lineWhite;
        private static Texture2D _lineGreen;
        private static Texture2D _lineBlack;
        private static Texture2D _colorWheel;
        private static Texture2D _solidWhite;

        private Rect _rect;
        private bool _draggingWindow;
        private bool _draggingSplit;
        private bool _panning;
        private GUIStyle _titleStyle;
        private GUIStyle _toolLabelStyle;
        private GUIStyle _infoStyle;
        private GUIStyle _smallButtonStyle;
        private GUIStyle _hexLabelStyle;
        private string _setName;
        private string _subfolder;
        private string _fileName;
        private string _loadError;
        /// <summary>
        /// The texture being edited. It is created with RGBA32 and no mipmaps, so SetPixel,
        /// GetPixels32 and Apply can be used on it directly.
        /// </summary>
        private Texture2D _texture;
        /// <summary>
        /// Checkerboard drawn behind the image. It is rebuilt only when the viewport's rounded
        /// pixel size, stored in _checkerW and _checkerH, changes.
        /// </summary>
        private Texture2D _viewportChecker;
        private int _checkerW;
        private int _checkerH;
        private bool _showPixelGrid;
        private Vector2 _pan;
        private SpriteService _sprites;
        private EditorTool _tool;
        private bool _drawing;
        /// <summary>
        /// _textureDirty means pixels were changed but Apply has not been called yet.
        /// _hasUnsavedChanges means the texture differs from the file on disk. Committing clears
        /// only the first, and saving clears only the second.
        /// </summary>
        private bool _textureDirty;
        private bool _hasUnsavedChanges;
        private bool _showExitDialog;
        private bool _colorWheelFullscreen;
        private bool _pickingColor;
        private Vector2 _toolsScroll;
        /// <summary>
        /// Line tool state: after the first click _waitingLineSecond is set and
        /// _lineStartX/_lineStartY hold the start pixel until the second click.
        /// </summary>
        private bool _waitingLineSecond;
        private int _lineStartX;
        private int _lineStartY;
        private bool _shapeDragging;
        private int _shapeStartX;
        private int _shapeStartY;
        private Vector2 _colorScroll;
        /// <summary>
        /// The wheel marker is stored in top-down wheel texel coordinates, matching GUI space, not
        /// the bottom-up rows used by Texture2D.
        /// </summary>
        private bool _hasWheelMarker;
        private int _wheelMarkerX;
        private int _wheelMarkerY;
        /// <summary>
        /// A value of -1 in the shape and line preview coordinates means there is nothing to
        /// preview yet. The draw methods check for this before drawing.
        /// </summary>
        private int _shapeCurrentX;
        private int _shapeCurrentY;
        private int _linePreviewX;
        private int _linePreviewY;
        /// <summary>
        /// This field initializer is overwritten by Open, which sets the split to 0.24 each time a
        /// file is opened.
        /// </summary>
        private float _splitRatio = 0.5f;
        private float _zoom = 1f;
        /// <summary>
        /// -1 means no stroke is in progress, so ContinueStrokeAt paints a single dab instead of
        /// joining a line to a previous point.
        /// </summary>
        private int _lastPaintX = -1;
        private int _lastPaintY = -1;
        private string _editorStatus = "";
        private Color _brushColor = Color.black;
        private string _hexInput = "000000";
        private float _opacityPercent = 100f;
        private string _opacityInput = "100";
        private float _tonePercent = 100f;
        private string _toneInput = "100";
        private int _brushSize = 1;
        private string _brushSizeInput = "1";
        /// <summary>
        /// The three saved-preset lists are parallel and are always added to and removed from
        /// together, so index i in each describes the same preset.
        /// </summary>
        private readonly List<Color> _savedColors = new List<Color>();
        private readonly List<float> _savedOpacity = new List<float>();
        private readonly List<float> _savedTone = new List<float>();
        /// <summary>
        /// Undo and redo hold whole-texture pixel arrays. The newest entry is at the end of each
        /// list.
        /// </summary>
        private readonly List<Color32[]> _undoStack = new List<Color32[]>();
        private readonly List<Color32[]> _redoStack = new List<Color32[]>();

        internal bool IsOpen { get; private set; }
        /// <summary>
        /// True while the exit dialog or the full-screen color wheel covers the window. Draw then
        /// makes the main panel inert.
        /// </summary>
        internal bool HasModalOpen => _showExitDialog || _colorWheelFullscreen;

        internal void Init(SpriteService sprites)
        {
            _sprites = sprites;
        }
        /// <summary>
        /// Returns an empty rect while closed, so callers that test the mouse against the window do
        /// not hit a stale area.
        /// </summary>
        internal Rect ScreenRect => IsOpen ? _rect : default(Rect);

        internal bool IsShowing(string set, string subfolder, string file)
        {
            // All three parts of the path must match exactly as ordinal strings, and the window
            // must be open.
            return IsOpen && set == _setName && subfolder == _subfolder && file == _fileName;
        }

        internal void Open(string setName, string subfolder, string fileName)
        {
            // Every piece of per-file state is reset here so nothing from an earlier session leaks
            // in. The brush preferences (color, opacity, tone, size) also go back to defaults.
            // Saved presets are not reset.
            _setName = setName;
            _subfolder = subfolder;
            _fileName = fileName;
            IsOpen = true;
            _draggingWindow = false;
            _draggingSplit = false;
            _panning = false;
            _splitRatio = 0.24f;
            _showPixelGrid = false;
            _pan = Vector2.zero;
            _tool = EditorTool.Brush;
            _drawing = false;
            _textureDirty = false;
            _hasUnsavedChanges = false;
            _showExitDialog = false;
            _colorWheelFullscreen = false;
            _pickingColor = false;
            _waitingLineSecond = false;
            _shapeDragging = false;
            _editorStatus = "";
            _lastPaintX = -1;
            _lastPaintY = -1;
            _brushColor = Color.black;
            _hexInput = "000000";
            _opacityPercent = 100f;
            _opacityInput = "100";
            _tonePercent = 100f;
            _toneInput = "100";
            _brushSize = 1;
            _brushSizeInput = "1";
            _colorScroll = Vector2.zero;
            _hasWheelMarker = false;
            _wheelMarkerX = 0;
            _wheelMarkerY = 0;
            _shapeCurrentX = -1;
            _shapeCurrentY = -1;
            _linePreviewX = -1;
            _linePreviewY = -1;
            GameplayFreeze.SetUserWantsFreeze(true);
            ClearHistory();
            // Layout must come before LoadTexture, because LoadTexture calls FitToView, which
            // reads the canvas size from _rect.
            LayoutToScreen();
            LoadTexture();
        }

        internal void RequestClose()
        {
            // Unsaved edits open the modal dialog instead of closing. The dialog's Save and Don't
            // Save buttons end in ForceClose.
            if (_hasUnsavedChanges) { _showExitDialog = true; return; }
            ForceClose();
        }

        /// <summary>
        /// Escape closes the innermost layer first: the full-screen wheel, then the exit dialog,
        /// and only then the window itself, through RequestClose. It always reports the key as
        /// handled.
        /// </summary>
        internal bool HandleEscape()
        {
            if (_colorWheelFullscreen) { _colorWheelFullscreen = false; return true; }
            if (_showExitDialog) { _showExitDialog = false; return true; }
            RequestClose();
            return true;
        }

        internal void ForceClose()
        {
            // Closing drops the path and destroys the edited texture and the checkerboard. Any
            // edit not saved is lost, because undo history is cleared too.
            IsOpen = false;
            _draggingWindow = false;
            _draggingSplit = false;
            _panning = false;
            _showExitDialog = false;
            _setName = null;
            _subfolder = null;
            _fileName = null;
            _loadError = null;
            ReleaseTexture();
            ReleaseViewportChecker();
            ClearHistory();
            _editorStatus = "";
        }
        internal void Close() => RequestClose();

        internal void Draw()
        {
            if (!IsOpen)
                return;
            // The screen-space handlers run before anything is drawn, so a press they consume with
            // Use is no longer a MouseDown when the GUI buttons below check it. Split and canvas
            // input pause while a modal is open. Wheel input still runs in full-screen mode,
            // because the large wheel is the thing being clicked.
            if (!_showExitDialog && !_colorWheelFullscreen)
            {
                HandleSplitDragScreenSpace();
                HandleViewportInputScreenSpace();
            }
            if (!_showExitDialog)
                HandleColorWheelInputScreenSpace();
            HandleWindowDrag();
            // The skin push is paired with a Pop in finally, so the global GUI skin is restored
            // even if drawing throws.
            BlackWhiteSkin.Push();
            try
            {
                EnsureStyles();
                GUI.BeginGroup(_rect);
                // With a modal open the panel is drawn non-interactive: buttons become plain
                // boxes, so clicks reach only the overlay drawn on top.
                DrawPanel(!_showExitDialog && !_colorWheelFullscreen);
                if (_colorWheelFullscreen)
                    DrawColorFullscreenOverlay();
                if (_showExitDialog)
                    DrawExitDialog();
                GUI.EndGroup();
            }
            finally
            {
                BlackWhiteSkin.Pop();
            }
        }

        private void LayoutToScreen()
        {
            // The margins are recomputed from the current screen size each time a file is opened,
            // which also undoes any earlier window dragging.
            float marginX = Screen.width * ScreenMarginRatioX;
            float marginY = Screen.height * ScreenMarginRatioY;
            _rect = new Rect(marginX, marginY, Screen.width - marginX * 2f, Screen.height - marginY * 2f);
        }

        private void EnsureStyles()
        {
            // Line textures are checked on every call because they are static and may be missing
            // even when this instance already has its styles.
            EnsureLineTextures();
            // Styles are built once per instance. GUI.skin can only be read during OnGUI, which is
            // why this runs from Draw and not from Init.
            if (_titleStyle != null)
                return;
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleRight,
                clipping = TextClipping.Overflow,
                wordWrap = false,
                padding = new RectOffset(4, 8, 6, 6)
            };
            _toolLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(8, 4, 4, 4)
            };
            _infoStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(8, 4, 4, 4)
            };
            _hexLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(2, 2, 2, 2)
            };
            _smallButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 14,
                fontStyle = FontStyle.Normal,
                wordWrap = false,
                clipping = TextClipping.Clip,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(4, 4, 2, 2)
            };
        }

        private static void EnsureLineTextures()
        {
            if (_lineWhite != null)
                return;
            _lineWhite = CreateLineTexture(new Color(1f, 1f, 1f, 0.45f));
            _lineGreen = CreateLineTexture(new Color(0.15f, 0.95f, 0.25f, 1f));
            _lineBlack = CreateLineTexture(new Color(0f, 0f, 0f, 1f));
            _solidWhite = CreateLineTexture(new Color(1f, 1f, 1f, 1f));
        }

        private static Texture2D CreateLineTexture(Color color)
        {
            // A 1x1 texture stretched over a rect gives a solid line or fill of that color.
            // DrawSolidRect tints the white one through GUI.color.
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Path.Combine joins the set, subfolder and file under the sprite root. The three fields
        /// are null after ForceClose, so this is only read while open.
        /// </summary>
        private string FilePath =>
            Path.Combine(CustomSpritesRoot.Path, _setName, _subfolder, _fileName);

        /// <summary>
        /// Loading replaces the current texture and resets history and the unsaved flag. On any
        /// failure _texture stays null and _loadError holds the message that the viewport shows in
        /// place of the image.
        /// </summary>
        private void LoadTexture()
        {
            ReleaseTexture();
            _loadError = null;
            string path = FilePath;
            if (!File.Exists(path))
            {
                _loadError = "PNG file not found.";
                return;
            }
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's real
                // size. Point filtering keeps each pixel a sharp square when zoomed.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                // On a decode failure the partly built texture is destroyed here, because it was
                // never assigned to _texture, and ReleaseTexture would not find it.
                if (!tex.LoadImage(data))
                {
                    UnityEngine.Object.Destroy(tex);
                    _loadError = "Failed to decode PNG.";
                    return;
                }
                tex.filterMode = FilterMode.Point;
                _texture = tex;
                ClearHistory();
                _hasUnsavedChanges = false;
                FitToView(GetCanvasSize());
            }
            catch (Exception ex)
            {
                _loadError = ex.Message;
            }
        }

        private void ReleaseTexture()
        {
            if (_texture == null)
                return;
            UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }

        private void ReleaseViewportChecker()
        {
            if (_viewportChecker == null)
                return;
            UnityEngine.Object.Destroy(_viewportChecker);
            _viewportChecker = null;
            _checkerW = 0;
            _checkerH = 0;
        }

        /// <summary>
        /// The usable canvas area excludes ViewportPad on each side and is never smaller than 1x1.
        /// This keeps the zoom-to-fit division well defined when the window is tiny.
        /// </summary>
        private Vector2 GetCanvasSize()
        {
            ContentLayout layout = GetCanvasLayout();
            return new Vector2(
                Mathf.Max(1f, layout.canvas.width - ViewportPad * 2f),
                Mathf.Max(1f, layout.canvas.height - ViewportPad * 2f));
        }

        /// <summary>
        /// Splits the content rect into tools, divider, canvas and color column. Example: content
        /// 1000 wide, split 0.24 gives a 240-wide tools panel; the rest minus the 3-pixel divider
        /// is 757; the color column is 228 (clamped to at most 40% of 757); so the canvas is 529
        /// wide. All rects are in window-local coordinates.
        /// </summary>
        private ContentLayout GetCanvasLayout()
        {
            Rect content = GetContentRect();
            float leftWidth = content.width * _splitRatio;
            Rect leftPanel = new Rect(content.x, content.y, leftWidth, content.height);
            float rightStart = content.x + leftWidth;
            float rightTotal = content.width - leftWidth - SplitLineWidth;
            float colorWidth = Mathf.Clamp(ColorPanelWidth, 120f, rightTotal * 0.4f);
            Rect canvas = new Rect(rightStart + SplitLineWidth, content.y, rightTotal - colorWidth, content.height);
            Rect colorPanel = new Rect(canvas.xMax, content.y, colorWidth, content.height);
            return new ContentLayout { leftPanel = leftPanel, canvas = canvas, colorPanel = colorPanel, dividerX = rightStart };
        }

        private Vector2 GetViewportSize()
        {
            return GetCanvasSize();
        }

        /// <summary>
        /// Picks the largest zoom that shows the whole image, with 8 more pixels of slack. Example:
        /// view 500x300 and a 64x32 texture give (492/64=7.69, 292/32=9.13), so zoom 7.69. The
        /// result is clamped to 0.05..16 and the pan is centred. A non-positive fit, from a view
        /// too small, falls back to 1.
        /// </summary>
        private void FitToView(Vector2 viewSize)
        {
            if (_texture == null)
                return;
            float zoomX = (viewSize.x - 8f) / _texture.width;
            float zoomY = (viewSize.y - 8f) / _texture.height;
            float fit = Mathf.Min(zoomX, zoomY);
            if (fit <= 0f)
                fit = 1f;
            _zoom = Mathf.Clamp(fit, MinZoom, MaxFitZoom);
            _pan = Vector2.zero;
        }

        /// <summary>
        /// Wheel deltas vary in size between platforms. Values above 10 count as one full step in
        /// their direction, and smaller ones are clamped to -1..1, so each event changes zoom by at
        /// most 4%.
        /// </summary>
        private static float NormalizeScrollDelta(float delta)
        {
            if (Mathf.Abs(delta) > 10f)
                return Mathf.Sign(delta) * 1f;
            return Mathf.Clamp(delta, -1f, 1f);
        }

        /// <summary>
        /// Positive delta, wheel down, zooms out: a delta of 1 gives 1.04^-1 ≈ 0.962, and -1 gives
        /// 1.04.
        /// </summary>
        private static float ScrollToZoomFactor(float scrollDelta)
        {
            return Mathf.Pow(ScrollZoomPower, -NormalizeScrollDelta(scrollDelta));
        }

        /// <summary>
        /// The content area starts 12 pixels below the title bar. Its height leaves a 16-pixel
        /// bottom margin: y 68 plus height h-84 ends at h-16, matching ContentPad on the sides.
        /// </summary>
        private Rect GetContentRect()
        {
            float w = _rect.width;
            float h = _rect.height;
            return new Rect(
                ContentPad,
                TitleBarHeight + 12f,
                w - ContentPad * 2f,
                h - TitleBarHeight - 28f);
        }

        /// <summary>
        /// Window-local rects are turned into screen space by adding the window origin. The input
        /// handlers need this because they run outside the GUI group.
        /// </summary>
        private Rect GetContentScreenRect()
        {
            Rect content = GetContentRect();
            return new Rect(_rect.x + content.x, _rect.y + content.y, content.width, content.height);
        }

        private Rect GetSplitGrabScreenRect()
        {
            Rect content = GetContentScreenRect();
            // The grab area is centered on the divider.
            return new Rect(content.x + content.width * _splitRatio - SplitGrabWidth * 0.5f, content.y, SplitGrabWidth, content.height);
        }

        /// <summary>
        /// This is the same rect DrawImageViewport calls inner, shifted to screen space. Input
        /// hit-testing and drawing must use the same rect, or clicks would land on the wrong
        /// pixels.
        /// </summary>
        private Rect GetRightPanelInnerScreenRect()
        {
            ContentLayout layout = GetCanvasLayout();
            float x = _rect.x + layout.canvas.x + ViewportPad;
            float y = _rect.y + layout.canvas.y + ViewportPad;
            float w = layout.canvas.width - ViewportPad * 2f;
            float h = layout.canvas.height - ViewportPad * 2f;
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// In full-screen mode the wheel is centred in the window and sized by the smallest of 320,
        /// 55% of the width and 65% of the height. Otherwise it sits 48 pixels below the top of the
        /// color column and is at most 120 pixels wide.
        /// </summary>
        private Rect GetColorWheelLocalRect()
        {
            if (_colorWheelFullscreen)
            {
                float wh = Mathf.Min(ColorWheelFullscreenSize, _rect.width * 0.55f, _rect.height * 0.65f);
                float wx = (_rect.width - wh) * 0.5f;
                float wy = (_rect.height - wh) * 0.5f - 20f;
                return new Rect(wx, wy, wh, wh);
            }
            ContentLayout layout = GetCanvasLayout();
            Rect panel = layout.colorPanel;
            float size = Mathf.Min(ColorWheelSize, panel.width - 52f, panel.height * 0.36f);
            float x = panel.x + (panel.width - size) * 0.5f;
            float y = panel.y + 48f;
            return new Rect(x, y, size, size);
        }

        private Rect LocalToScreen(Rect localRect)
        {
            return new Rect(_rect.x + localRect.x, _rect.y + localRect.y, localRect.width, localRect.height);
        }

        private Rect GetColorWheelScreenRect()
        {
            return LocalToScreen(GetColorWheelLocalRect());
        }

        /// <summary>
        /// MouseUp ends the drag wherever the pointer is. MouseDrag maps the pointer's x to a ratio
        /// of the content width and clamps it. Example: pointer at content.x plus 300 in an
        /// 800-wide content gives 0.375.
        /// </summary>
        private void HandleSplitDragScreenSpace()
        {
            Event e = Event.current;
            if (e == null)
                return;
            Rect content = GetContentScreenRect();
            Rect grab = GetSplitGrabScreenRect();
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && grab.Contains(e.mousePosition))
                    {
                        _draggingSplit = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (_draggingSplit)
                    {
                        _draggingSplit = false;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (_draggingSplit)
                    {
                        // The new layout takes effect on the next GetCanvasLayout call in this
                        // same Draw pass, so the panels and the input rects move together.
                        _splitRatio = Mathf.Clamp((e.mousePosition.x - content.x) / content.width, MinSplitRatio, MaxSplitRatio);
                        e.Use();
                    }
                    break;
            }
        }

        private void HandleColorWheelInputScreenSpace()
        {
            // No wheel picking while the divider is being dragged or before an image is loaded.
            if (_draggingSplit || _texture == null)
                return;
            Event e = Event.current;
            if (e == null)
                return;
            Rect wheelRect = GetColorWheelScreenRect();
            bool over = wheelRect.Contains(e.mousePosition);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && over)
                    {
                        _pickingColor = true;
                        PickColorAtScreen(e.mousePosition, wheelRect);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (_pickingColor)
                    {
                        PickColorAtScreen(e.mousePosition, wheelRect);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Picking continues while the button is held even after the pointer leaves the
                    // wheel. PickColorAtScreen clamps to the wheel's edges, and transparent
                    // corners are skipped.
                    if (e.button == 0 && _pickingColor)
                    {
                        _pickingColor = false;
                        e.Use();
                    }
                    break;
            }
        }

        private void HandleViewportInputScreenSpace()
        {
            // Canvas input yields to an active divider drag, an active wheel pick, and the
            // full-screen wheel.
            if (_draggingSplit || _pickingColor || _colorWheelFullscreen)
                return;
            Event e = Event.current;
            if (e == null || _texture == null)
                return;
            Rect innerScreen = GetRightPanelInnerScreenRect();
            bool overViewport = innerScreen.Contains(e.mousePosition);

            // Releases outside the viewport still end panning, strokes and shape drags, so the
            // canvas state does not stay stuck. A shape released here is dropped without being
            // painted.
            if (!overViewport)
            {
                if (e.type == EventType.MouseUp)
                {
                    if (e.button == 2)
                        _panning = false;
                    if (e.button == 0)
                    {
                        EndDrawing();
                        _shapeDragging = false;
                    }
                }
                return;
            }

            // The pointer position is made relative to the viewport's inner rect, the same origin
            // GetImageRect uses.
            Vector2 mouseInInner = e.mousePosition - new Vector2(innerScreen.x, innerScreen.y);
            Vector2 innerSize = innerScreen.size;

            switch (e.type)
            {
                case EventType.ScrollWheel:
                    ZoomAtPoint(mouseInInner, innerSize, ScrollToZoomFactor(e.delta.y));
                    e.Use();
                    break;
                case EventType.MouseDown:
                    // Middle button starts panning and consumes the press before any tool can
                    // react to it.
                    if (e.button == 2)
                    {
                        _panning = true;
                        e.Use();
                        return;
                    }
                    if (e.button != 0 || !IsCanvasToolActive())
                        break;
                    // Brush and Eraser start a stroke that continues on drag. Fill, Picker and
                    // Line act on the press itself. The rectangle tools begin a drag that is
                    // painted on release.
                    if (UsesStrokeDrag())
                        BeginStrokeAt(mouseInInner, innerSize);
                    else if (_tool == EditorTool.Fill)
                        ApplyFillAt(mouseInInner, innerSize);
                    else if (_tool == EditorTool.Picker)
                        ApplyPickerAt(mouseInInner, innerSize);
                    else if (_tool == EditorTool.Line)
                        ApplyLineClick(mouseInInner, innerSize);
                    else if (UsesShapeDrag())
                        BeginShapeAt(mouseInInner, innerSize);
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (_panning)
                    {
                        // Pan is stored in GUI pixels, so the image follows the pointer one to one
                        // whatever the zoom.
                        _pan += e.delta;
                        e.Use();
                        break;
                    }
                    if (_shapeDragging)
                    {
                        // During a shape drag only the preview corner moves. Positions off the
                        // image keep the last valid corner.
                        if (TryScreenToPixel(mouseInInner, innerSize, out int sx, out int sy))
                        {
                            _shapeCurrentX = sx;
                            _shapeCurrentY = sy;
                        }
                        e.Use();
                        break;
                    }
                    if (!_drawing)
                        break;
                    ContinueStrokeAt(mouseInInner, innerSize);
                    e.Use();
                    break;
                case EventType.MouseMove:
                    // Mouse movement matters only between the two clicks of the Line tool, where
                    // it moves the preview end point.
                    if (!_waitingLineSecond)
                        break;
                    if (TryScreenToPixel(mouseInInner, innerSize, out int mx, out int my))
                    {
                        _linePreviewX = mx;
                        _linePreviewY = my;
                    }
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (e.button == 2)
                    {
                        _panning = false;
                        e.Use();
                        return;
                    }
                    if (e.button == 0)
                    {
                        // On release the rectangle is painted, if one was being dragged, and any
                        // brush stroke ends.
                        if (_shapeDragging)
                            EndShapeAt(mouseInInner, innerSize);
                        EndDrawing();
                        e.Use();
                    }
                    break;
            }
        }

        private void HandleWindowDrag()
        {
            // The window cannot be dragged while any other drag, pan, stroke, pick or the exit
            // dialog is active.
            if (_draggingSplit || _panning || _drawing || _showExitDialog || _pickingColor)
                return;
            Event e = Event.current;
            if (e == null)
                return;
            float closeX = _rect.x + _rect.width - CloseBtnSize - 20f;
            // The draggable title strip runs from just after the pause button to just before the
            // close button, and is at least 60 pixels wide.
            float titleX = _rect.x + PauseBtnWidth + 24f;
            Rect titleBar = new Rect(
                titleX,
                _rect.y,
                Mathf.Max(60f, closeX - titleX),
                TitleBarHeight);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !titleBar.Contains(e.mousePosition))
                        break;
                    _draggingWindow = true;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!_draggingWindow)
                        break;
                    _rect.x += e.delta.x;
                    _rect.y += e.delta.y;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    // The drag flag is cleared on any release, but the event is not consumed, so
                    // other handlers can still react to it.
                    _draggingWindow = false;
                    break;
            }
        }

        private void DrawPanel(bool interactive = true)
        {
            float w = _rect.width;
            float h = _rect.height;
            BlackWhiteSkin.DrawBorder(new Rect(0, 0, w, h), 6f);

            Rect pauseBtn = new Rect(12f, 10f, PauseBtnWidth, 40f);
            var oldBg = GUI.backgroundColor;
            // The pause button is tinted green while a freeze is requested and red otherwise. Its
            // label switches between a pause and a play glyph.
            GUI.backgroundColor = GameplayFreeze.UserWantsFreeze
                ? new Color(0.35f, 0.55f, 0.35f, 1f)
                : new Color(0.45f, 0.28f, 0.28f, 1f);
            string pauseLabel = GameplayFreeze.UserWantsFreeze ? "| |" : "▶";
            if (interactive && GUI.Button(pauseBtn, pauseLabel))
                GameplayFreeze.ToggleUserFreeze();
            else if (!interactive)
                GUI.Box(pauseBtn, pauseLabel);
            GUI.backgroundColor = oldBg;

            string title = _setName + "/" + _subfolder + "/" + _fileName;
            float titleLeft = 80f;
            float titleRight = w - CloseBtnSize - 20f;
            GUI.Label(new Rect(titleLeft, 8f, titleRight - titleLeft, CloseBtnSize), title, _titleStyle);

            Rect closeRect = new Rect(w - CloseBtnSize - 12f, 8f, CloseBtnSize, CloseBtnSize);
            if (interactive && GUI.Button(closeRect, GUIContent.none))
                RequestClose();
            else if (!interactive)
                GUI.Box(closeRect, GUIContent.none);
            BlackWhiteSkin.DrawBorder(closeRect, 4f);
            BlackWhiteSkin.DrawCloseX(new Rect(closeRect.x + 12f, closeRect.y + 12f, closeRect.width - 24f, closeRect.height - 24f), 5f);

            BlackWhiteSkin.DrawHLine(new Rect(0, TitleBarHeight, w, 4f));

            Rect content = GetContentRect();
            BlackWhiteSkin.DrawBorder(content, 2f);
            GUI.Box(content, GUIContent.none);

            // The layout is computed once here and shared by the four sub-panels, so they fit
            // together without gaps.
            ContentLayout layout = GetCanvasLayout();
            DrawToolsPanel(layout.leftPanel, interactive);
            DrawSplitDivider(content, layout.dividerX, _draggingSplit);
            DrawImageViewport(layout.canvas);
            DrawColorPanel(layout.colorPanel, interactive);
        }

        private void DrawToolsPanel(Rect panel, bool interactive = true)
        {
            GUI.Box(panel, GUIContent.none);
            GUI.BeginGroup(panel);
            float py = 10f;
            float panelW = panel.width;
            float cardW = panelW - 24f;

            GUI.Label(new Rect(12f, py, cardW, 24f), "Tools", _toolLabelStyle);
            py += 28f;

            float toolScrollTop = py;
            float toolScrollHeight = panel.height - toolScrollTop - 8f;
            Rect toolScrollRect = new Rect(12f, toolScrollTop, panelW - 12f, toolScrollHeight);
            float toolBtnH = 32f;
            float toolBtnGap = 6f;
            string[] toolNames = { "Brush", "Eraser", "Picker", "Fill", "Line", "Rect Outline", "Rect Fill" };
            // toolNames and toolValues are parallel arrays; index i labels and selects the same
            // tool.
            EditorTool[] toolValues =
            {
                EditorTool.Brush, EditorTool.Eraser, EditorTool.Picker, EditorTool.Fill,
                EditorTool.Line, EditorTool.RectOutline, EditorTool.RectFill
            };
            // The scrollable height is the tool buttons plus a fixed 220 pixels for the controls
            // below them. Extra content beyond that would be cut off from scrolling.
            float toolContentH = toolNames.Length * (toolBtnH + toolBtnGap) + 220f;
            _toolsScroll = GUI.BeginScrollView(
                toolScrollRect,
                _toolsScroll,
                new Rect(0f, 0f, cardW - 4f, toolContentH));
            float toolY = 0f;
            for (int i = 0; i < toolNames.Length; i++)
            {
                DrawToolButton(new Rect(0f, toolY, cardW - 8f, toolBtnH), toolNames[i], toolValues[i], interactive);
                toolY += toolBtnH + toolBtnGap;
            }
            toolY += 8f;
            float halfW = (cardW - 8f) * 0.5f;
            // Undo and Redo stay disabled when their stacks are empty or a modal is open. The
            // earlier GUI.enabled value is restored afterwards so later controls are not greyed
            // out.
            bool undoAvail = interactive && _undoStack.Count > 0;
            bool redoAvail = interactive && _redoStack.Count > 0;
            bool enabled = GUI.enabled;
            GUI.enabled = undoAvail;
            if (GUI.Button(new Rect(0f, toolY, halfW - 4f, 30f), "Undo"))
                PerformUndo();
            GUI.enabled = redoAvail;
            if (GUI.Button(new Rect(halfW + 4f, toolY, halfW - 4f, 30f), "Redo"))
                PerformRedo();
            GUI.enabled = enabled;
            toolY += 36f;
            var oldBg = GUI.backgroundColor;
            // The Save button turns green while there are unsaved changes.
            GUI.backgroundColor = _hasUnsavedChanges
                ? new Color(0.2f, 0.55f, 0.25f, 1f)
                : new Color(0.28f, 0.28f, 0.28f, 1f);
            if (interactive && GUI.Button(new Rect(0f, toolY, cardW - 8f, 32f), "Save"))
                SaveChanges();
            else if (!interactive)
                GUI.Box(new Rect(0f, toolY, cardW - 8f, 32f), "Save");
            GUI.backgroundColor = oldBg;
            toolY += 38f;
            if (interactive && GUI.Button(new Rect(0f, toolY, cardW - 8f, 32f), "Open in Paint"))
                OpenInExternalEditor();
            else if (!interactive)
                GUI.Box(new Rect(0f, toolY, cardW - 8f, 32f), "Open in Paint");
            toolY += 38f;
            string gridLabel = _showPixelGrid ? "Pixel Grid: ON" : "Pixel Grid: OFF";
            GUI.backgroundColor = _showPixelGrid
                ? new Color(0.35f, 0.55f, 0.35f, 1f)
                : new Color(0.28f, 0.28f, 0.28f, 1f);
            if (interactive && GUI.Button(new Rect(0f, toolY, cardW - 8f, 32f), gridLabel))
                _showPixelGrid = !_showPixelGrid;
            else if (!interactive)
                GUI.Box(new Rect(0f, toolY, cardW - 8f, 32f), gridLabel);
            GUI.backgroundColor = oldBg;
            toolY += 38f;

            GUI.Label(new Rect(0f, toolY, cardW - 8f, 22f),
                $"Zoom: {Mathf.RoundToInt(_zoom * 100f)}%",
                _infoStyle);
            toolY += 26f;
            if (interactive && GUI.Button(new Rect(0f, toolY, halfW - 4f, 28f), "Zoom -", _smallButtonStyle))
                ApplyZoomStep(1f / 1.15f);
            else
                GUI.Box(new Rect(0f, toolY, halfW - 4f, 28f), "Zoom -", _smallButtonStyle);
            if (interactive && GUI.Button(new Rect(halfW + 4f, toolY, halfW - 4f, 28f), "Zoom +", _smallButtonStyle))
                ApplyZoomStep(1.15f);
            else
                GUI.Box(new Rect(halfW + 4f, toolY, halfW - 4f, 28f), "Zoom +", _smallButtonStyle);
            toolY += 34f;
            // Reset View runs the same fit as opening a file: zoom to fit (capped at 16x) and
            // centre.
            if (interactive && GUI.Button(new Rect(0f, toolY, cardW - 8f, 28f), "Reset View", _smallButtonStyle))
                FitToView(GetCanvasSize());
            else
                GUI.Box(new Rect(0f, toolY, cardW - 8f, 28f), "Reset View", _smallButtonStyle);
            toolY += 36f;

            if (_texture != null)
            {
                // The help text adds lines for unsaved changes and for a Line tool waiting for its
                // end point.
                string saveNote = _hasUnsavedChanges ? "\nUnsaved changes" : "";
                string lineNote = _tool == EditorTool.Line && _waitingLineSecond ? "\nLine: 2nd click" : "";
                GUI.Label(new Rect(0f, toolY, cardW - 8f, 100f),
                    "Size: " + _texture.width + " x " + _texture.height + " px\n" +
                    "LMB: tool  ·  MMB: pan\n" +
                    "Wheel: zoom" + saveNote + lineNote,
                    _infoStyle);
                toolY += 104f;
            }

            if (!string.IsNullOrEmpty(_editorStatus))
                GUI.Label(new Rect(0f, toolY, cardW - 8f, 40f), _editorStatus, _infoStyle);

            GUI.EndScrollView();
            GUI.EndGroup();
        }

        private void OpenInExternalEditor()
        {
            // ExternalEditorLauncher reports failure through its out message. A null message falls
            // back to a generic status.
            if (!ExternalEditorLauncher.TryOpenPng(_setName, _subfolder, _fileName, out string message))
            {
                _editorStatus = message ?? "Could not open external editor.";
                return;
            }
            _editorStatus = "Opened in default image editor.";
        }

        private void DrawColorPanel(Rect panel, bool interactive = true)
        {
            GUI.Box(panel, GUIContent.none);
            GUI.BeginGroup(panel);
            float panelW = panel.width;
            // The title label is narrowed to leave room for the 46-pixel Full button at the right.
            GUI.Label(new Rect(10f, 10f, panelW - 20f - 46f - 4f, 22f), "Color", _toolLabelStyle);
            Rect fsBtn = new Rect(panelW - 10f - 46f, 8f, 46f, 26f);
            if (interactive && GUI.Button(fsBtn, "Full", _smallButtonStyle))
                _colorWheelFullscreen = true;
            else if (!interactive)
                GUI.Box(fsBtn, "Full", _smallButtonStyle);

            EnsureColorWheel();
            Rect wheelLocal = GetColorWheelLocalRect();
            // GetColorWheelLocalRect is in window coordinates, but drawing here happens inside the
            // panel's group, so the panel origin is subtracted.
            Rect wheelRect = new Rect(wheelLocal.x - panel.x, wheelLocal.y - panel.y, wheelLocal.width, wheelLocal.height);
            BlackWhiteSkin.DrawBorder(wheelRect, 1f);
            GUI.DrawTexture(wheelRect, _colorWheel, ScaleMode.StretchToFill);
            DrawWheelMarker(wheelRect);

            GUI.Label(new Rect(wheelRect.x, wheelRect.yMax + 8f, wheelRect.width, 16f), "Current", _hexLabelStyle);
            Rect colorBox = new Rect(wheelRect.x, wheelRect.yMax + 24f, wheelRect.width, 16f);
            BlackWhiteSkin.DrawBorder(colorBox, 1f);
            // The swatch shows the effective color, including tone and opacity, not the raw hex
            // color.
            DrawSolidRect(new Rect(colorBox.x + 1f, colorBox.y + 1f, colorBox.width - 2f, colorBox.height - 2f), GetEffectiveBrushColor());

            GUI.Label(new Rect(wheelRect.x, colorBox.yMax + 8f, wheelRect.width, 18f), "Hex (#RRGGBB)", _hexLabelStyle);
            Rect hexFieldRect = new Rect(wheelRect.x, colorBox.yMax + 28f, wheelRect.width, 30f);
            BlackWhiteSkin.DrawBorder(hexFieldRect, 1f);
            if (interactive)
            {
                string hexNext = GUI.TextField(hexFieldRect, _hexInput ?? "", BlackWhiteSkin.TextFieldStyle);
                // The hex text is compared without regard to case, so an edit that only changes
                // letter case is not stored. The brush color changes only when the text parses.
                // Partly typed text stays in the field without affecting the brush.
                if (!string.Equals(hexNext, _hexInput, StringComparison.OrdinalIgnoreCase))
                {
                    _hexInput = hexNext;
                    if (TryParseHexColor(_hexInput, out Color parsedColor))
                        _brushColor = parsedColor;
                }
            }
            else
            {
                GUI.Label(hexFieldRect, _hexInput ?? "", _infoStyle);
            }

            float y = hexFieldRect.yMax + 8f;
            // y is passed by reference, so each control stacks below the last. Opacity runs
            // 0..100, tone 0..200 with 100 as neutral, and brush size 1..16 pixels.
            DrawPercentControl("Opacity", wheelRect.x, wheelRect.width, ref y,
                0f, 100f, ref _opacityPercent, ref _opacityInput, interactive);
            DrawPercentControl("Tone (Dark/Light)", wheelRect.x, wheelRect.width, ref y,
                0f, 200f, ref _tonePercent, ref _toneInput, interactive);
            DrawIntControl("Brush Size", "px", wheelRect.x, wheelRect.width, ref y,
                1, 16, ref _brushSize, ref _brushSizeInput, interactive);

            if (interactive && GUI.Button(new Rect(wheelRect.x, y, wheelRect.width, 26f), "Save Color", _smallButtonStyle))
                SaveCurrentColorPreset();
            else if (!interactive)
                GUI.Box(new Rect(wheelRect.x, y, wheelRect.width, 26f), "Save Color", _smallButtonStyle);
            y += 30f;
            DrawSavedColorPresets(wheelRect.x, wheelRect.width, y, interactive);

            GUI.EndGroup();
        }

        /// <summary>
        /// The full-screen view dims the window with a 75% black box, then draws the large wheel, a
        /// preview bar, a status line and a Close button on top.
        /// </summary>
        private void DrawColorFullscreenOverlay()
        {
            float w = _rect.width;
            float h = _rect.height;
            Color prevColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Box(new Rect(0f, 0f, w, h), GUIContent.none);
            GUI.color = prevColor;
            EnsureColorWheel();
            Rect wheelRect = GetColorWheelLocalRect();
            BlackWhiteSkin.DrawBorder(wheelRect, 2f);
            GUI.DrawTexture(wheelRect, _colorWheel, ScaleMode.StretchToFill);
            DrawWheelMarker(wheelRect);
            Rect previewRect = new Rect(wheelRect.x, wheelRect.yMax + 12f, wheelRect.width, 28f);
            BlackWhiteSkin.DrawBorder(previewRect, 1f);
            DrawSolidRect(new Rect(previewRect.x + 1f, previewRect.y + 1f, previewRect.width - 2f, previewRect.height - 2f), GetEffectiveBrushColor());
            // The hex shown is the raw brush color. Opacity and tone are listed beside it as
            // rounded percentages.
            GUI.Label(new Rect(wheelRect.x, previewRect.yMax + 8f, wheelRect.width, 20f), "#" + ColorToHex(_brushColor) + "  ·  A:" + Mathf.RoundToInt(_opacityPercent) + "%  ·  T:" + Mathf.RoundToInt(_tonePercent) + "%  ·  Esc to close", _hexLabelStyle);
            if (GUI.Button(new Rect((w - 120f) * 0.5f, previewRect.yMax + 36f, 120f, 34f), "Close"))
                _colorWheelFullscreen = false;
        }

        /// <summary>
        /// The slider snaps the value to whole percents. Typed text is kept as typed until it
        /// parses as an integer, then it is clamped to min..max and rewritten. Example: typing 250
        /// into Tone stores 200 and shows "200".
        /// </summary>
        private void DrawPercentControl(string label, float x, float width, ref float y,
            float min, float max, ref float value, ref string input, bool interactive)
        {
            GUI.Label(new Rect(x, y, width, 16f), label + $": {Mathf.RoundToInt(value)}%", _hexLabelStyle);
            y += 16f;
            Rect sliderRect = new Rect(x, y, width - 52f, 18f);
            Rect boxRect = new Rect(x + width - 48f, y - 4f, 48f, 24f);
            if (interactive)
            {
                float sliderValue = DrawGraySlider(sliderRect, value, min, max);
                if (!Mathf.Approximately(sliderValue, value))
                {
                    value = Mathf.Round(sliderValue);
                    input = Mathf.RoundToInt(value).ToString();
                }
                string boxNext = GUI.TextField(boxRect, input ?? "", BlackWhiteSkin.TextFieldStyle);
                if (!string.Equals(boxNext, input))
                {
                    input = boxNext;
                    if (int.TryParse(boxNext, out int typed))
                    {
                        value = Mathf.Clamp(typed, min, max);
                        input = Mathf.RoundToInt(value).ToString();
                    }
                }
            }
            else
            {
                GUI.Box(sliderRect, GUIContent.none);
                GUI.Label(boxRect, input ?? "", _hexLabelStyle);
            }
            y += 24f;
        }

        private void DrawIntControl(string label, string unit, float x, float width, ref float y,
            int min, int max, ref int value, ref string input, bool interactive)
        {
            GUI.Label(new Rect(x, y, width, 16f), label + $": {value}{unit}", _hexLabelStyle);
            y += 16f;
            Rect sliderRect = new Rect(x, y, width - 52f, 18f);
            Rect boxRect = new Rect(x + width - 48f, y - 4f, 48f, 24f);
            if (interactive)
            {
                // The slider result is rounded and clamped, so the brush size is always a whole
                // number between min and max.
                int sliderValue = Mathf.Clamp(Mathf.RoundToInt(DrawGraySlider(sliderRect, value, min, max)), min, max);
                if (sliderValue != value)
                {
                    value = sliderValue;
                    input = value.ToString();
                }
                string boxNext = GUI.TextField(boxRect, input ?? "", BlackWhiteSkin.TextFieldStyle);
                if (!string.Equals(boxNext, input))
                {
                    input = boxNext;
                    if (int.TryParse(boxNext, out int typed))
                    {
                        value = Mathf.Clamp(typed, min, max);
                        input = value.ToString();
                    }
                }
            }
            else
            {
                GUI.Box(sliderRect, GUIContent.none);
                GUI.Label(boxRect, input ?? "", _hexLabelStyle);
            }
            y += 24f;
        }

        /// <summary>
        /// Draws a flat track and handle, then maps a left press or drag inside the rect to a
        /// value. Example: a 100-wide rect at x 10 with the pointer at 60 gives norm 0.5, so 50 on
        /// 0..100 or 100 on 0..200. Drags that leave the rect no longer update the value.
        /// </summary>
        private float DrawGraySlider(Rect rect, float value, float min, float max)
        {
            // The range is kept above zero so the handle position never divides by zero.
            float range = Mathf.Max(0.0001f, max - min);
            float t = Mathf.Clamp01((value - min) / range);
            float handleW = 12f;
            Rect track = new Rect(rect.x, rect.y + rect.height * 0.35f, rect.width, rect.height * 0.3f);
            Rect handle = new Rect(rect.x + t * (rect.width - handleW), rect.y, handleW, rect.height);
            DrawSolidRect(track, new Color(0.45f, 0.45f, 0.45f, 1f));
            BlackWhiteSkin.DrawBorder(track, 1f);
            DrawSolidRect(handle, new Color(0.65f, 0.65f, 0.65f, 1f));
            BlackWhiteSkin.DrawBorder(handle, 1f);

            Event e = Event.current;
            if (e == null)
                return value;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) &&
                e.button == 0 && rect.Contains(e.mousePosition))
            {
                float nx = Mathf.Clamp(e.mousePosition.x, rect.x, rect.xMax);
                float norm = rect.width <= 1f ? 0f : (nx - rect.x) / rect.width;
                e.Use();
                return Mathf.Lerp(min, max, norm);
            }
            return value;
        }

        private void SaveCurrentColorPreset()
        {
            // At most 12 presets are kept; adding a 13th drops the oldest from all three lists.
            if (_savedColors.Count >= 12)
            {
                _savedColors.RemoveAt(0);
                _savedOpacity.RemoveAt(0);
                _savedTone.RemoveAt(0);
            }
            _savedColors.Add(_brushColor);
            _savedOpacity.Add(_opacityPercent);
            _savedTone.Add(_tonePercent);
            _editorStatus = "Color preset saved.";
        }

        private void DrawSavedColorPresets(float x, float width, float y, bool interactive)
        {
            GUI.Label(new Rect(x, y, width, 16f), "Saved colors", _hexLabelStyle);
            y += 18f;
            float gap = 4f;
            // Presets are laid out six per row with 4-pixel gaps, so 12 presets fill two rows.
            float boxW = (width - gap * 5f) / 6f;
            float boxH = boxW;
            for (int i = 0; i < _savedColors.Count; i++)
            {
                int row = i / 6;
                int col = i % 6;
                Rect r = new Rect(x + col * (boxW + gap), y + row * (boxH + gap), boxW, boxH);
                BlackWhiteSkin.DrawBorder(r, 1f);
                DrawSolidRect(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), GetEffectiveColor(_savedColors[i], _savedOpacity[i], _savedTone[i]));
                // Clicking a preset restores its color, opacity and tone, and rewrites the three
                // text fields so they match.
                if (interactive && GUI.Button(r, GUIContent.none))
                {
                    _brushColor = _savedColors[i];
                    _opacityPercent = _savedOpacity[i];
                    _tonePercent = _savedTone[i];
                    _hexInput = ColorToHex(_brushColor);
                    _opacityInput = Mathf.RoundToInt(_opacityPercent).ToString();
                    _toneInput = Mathf.RoundToInt(_tonePercent).ToString();
                }
            }
        }

        private void DrawExitDialog()
        {
            float w = _rect.width;
            float h = _rect.height;
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.Box(new Rect(0f, 0f, w, h), GUIContent.none);
            GUI.color = prev;

            Rect dlg = new Rect((w - 460f) * 0.5f, (h - 220f) * 0.5f, 460f, 220f);
            BlackWhiteSkin.DrawBorder(dlg, 4f);
            GUI.Box(dlg, GUIContent.none);
            GUI.Label(new Rect(dlg.x + 20f, dlg.y + 18f, dlg.width - 40f, 32f), "Unsaved changes", BlackWhiteSkin.HeaderStyle);
            GUI.Label(new Rect(dlg.x + 20f, dlg.y + 62f, dlg.width - 40f, 56f),
                "You have unsaved changes to this sprite.\nDo you want to save before closing?",
                _infoStyle);

            float btnW = (dlg.width - 60f) / 3f;
            float btnY = dlg.y + dlg.height - 56f;
            // Save writes the file and then closes. Don't Save reloads the file from disk before
            // closing, so the live preview matches the file again.
            if (GUI.Button(new Rect(dlg.x + 20f, btnY, btnW, 40f), "Save"))
            {
                SaveChanges();
                ForceClose();
            }
            if (GUI.Button(new Rect(dlg.x + 30f + btnW, btnY, btnW, 40f), "Don't Save"))
            {
                DiscardChanges();
                ForceClose();
            }
            if (GUI.Button(new Rect(dlg.x + 40f + btnW * 2f, btnY, btnW, 40f), "Cancel"))
                _showExitDialog = false;
        }

        /// <summary>
        /// Zoom buttons scale around the current pan, not the pointer, and respect the full
        /// 0.05..64 range.
        /// </summary>
        private void ApplyZoomStep(float factor)
        {
            if (_texture == null)
                return;
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        }

        private void DrawSplitDivider(Rect content, float dividerX, bool active)
        {
            GUI.DrawTexture(
                new Rect(dividerX - SplitLineWidth * 0.5f, content.y, SplitLineWidth, content.height),
                _lineWhite,
                ScaleMode.StretchToFill);
            float handleY = content.y + content.height * 0.5f - SplitHandleSize * 0.5f;
            Rect handle = new Rect(
                dividerX - SplitHandleSize * 0.5f,
                handleY,
                SplitHandleSize,
                SplitHandleSize);
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = active
                ? new Color(0.55f, 0.55f, 0.55f, 1f)
                : new Color(0.35f, 0.35f, 0.35f, 1f);
            BlackWhiteSkin.DrawBorder(handle, 2f);
            GUI.Box(handle, GUIContent.none);
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Keeps the image point under the pointer fixed while zooming. Example: viewport 400 wide,
        /// texture 100, zoom 2, pan 0 gives image x 100. The pointer at 150 is at image coordinate
        /// 25. Zooming by 2 gives zoom 4 and pan.x = 150-200+200-100 = 50. The new image x is
        /// 200+50-200 = 50, and 50+25*4 is 150 again.
        /// </summary>
        private void ZoomAtPoint(Vector2 mouseInInner, Vector2 innerSize, float factor)
        {
            if (_texture == null)
                return;
            Rect prevRect = GetImageRect(innerSize);
            Vector2 imgCoord = (mouseInInner - new Vector2(prevRect.x, prevRect.y)) / _zoom;
            float newZoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
            float newW = _texture.width * newZoom;
            float newH = _texture.height * newZoom;
            _pan.x = mouseInInner.x - innerSize.x * 0.5f + newW * 0.5f - imgCoord.x * newZoom;
            _pan.y = mouseInInner.y - innerSize.y * 0.5f + newH * 0.5f - imgCoord.y * newZoom;
            _zoom = newZoom;
        }

        /// <summary>
        /// The image is centred in the viewport and then shifted by the pan. With no texture the
        /// rect has zero size.
        /// </summary>
        private Rect GetImageRect(Vector2 innerSize)
        {
            float imgW = _texture != null ? _texture.width * _zoom : 0f;
            float imgH = _texture != null ? _texture.height * _zoom : 0f;
            float centerX = innerSize.x * 0.5f + _pan.x;
            float centerY = innerSize.y * 0.5f + _pan.y;
            float x = centerX - imgW * 0.5f;
            float y = centerY - imgH * 0.5f;
            return new Rect(x, y, imgW, imgH);
        }

        private void DrawImageViewport(Rect panel)
        {
            GUI.Box(panel, GUIContent.none);
            Rect inner = new Rect(
                panel.x + ViewportPad,
                panel.y + ViewportPad,
                panel.width - ViewportPad * 2f,
                panel.height - ViewportPad * 2f);
            BlackWhiteSkin.DrawBorder(inner, 1f);
            if (_texture == null)
            {
                string msg = _loadError ?? "No image loaded.";
                GUI.Label(new Rect(inner.x + 12f, inner.y + 12f, inner.width - 24f, 48f), msg, _infoStyle);
                return;
            }
            // The viewport is drawn inside its own group, so the image is clipped to the inner
            // rect when zoomed or panned past the edges.
            GUI.BeginGroup(inner);
            Rect localInner = new Rect(0f, 0f, inner.width, inner.height);
            DrawCheckerboard(localInner);
            Rect imgRect = GetImageRect(localInner.size);
            GUI.DrawTexture(imgRect, _texture, ScaleMode.StretchToFill, true);
            // The pixel grid is hidden while panning.
            if (_showPixelGrid && !_panning)
                DrawPixelGrid(imgRect);
            DrawCenterCrosshair(imgRect);
            if (_shapeDragging && (_tool == EditorTool.RectOutline || _tool == EditorTool.RectFill))
                DrawRectPreview(imgRect);
            if (_waitingLineSecond && _tool == EditorTool.Line && _linePreviewX >= 0 && _linePreviewY >= 0)
                DrawLinePreview(imgRect);
            GUI.EndGroup();
        }

        private void DrawCheckerboard(Rect area)
        {
            int w = Mathf.Max(1, Mathf.CeilToInt(area.width));
            int h = Mathf.Max(1, Mathf.CeilToInt(area.height));
            EnsureViewportChecker(w, h);
            GUI.DrawTexture(area, _viewportChecker, ScaleMode.StretchToFill);
        }

        private void EnsureViewportChecker(int w, int h)
        {
            // The checker is rebuilt only when the viewport's pixel size changes. Otherwise the
            // same texture is drawn again.
            if (_viewportChecker != null && _checkerW == w && _checkerH == h)
                return;
            ReleaseViewportChecker();
            _checkerW = w;
            _checkerH = h;
            _viewportChecker = new Texture2D(w, h, TextureFormat.RGBA32, false);
            _viewportChecker.hideFlags = HideFlags.HideAndDontSave;
            _viewportChecker.filterMode = FilterMode.Point;
            _viewportChecker.wrapMode = TextureWrapMode.Clamp;
            var c1 = new Color32(31, 31, 31, 255);
            var c2 = new Color32(51, 51, 51, 255);
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                int cy = y / CheckerCellPx;
                for (int x = 0; x < w; x++)
                {
                    // Cells are 8 pixels wide, and a cell is dark when its column and row indices
                    // add up to an even number.
                    bool dark = ((x / CheckerCellPx + cy) & 1) == 0;
                    pixels[row + x] = dark ? c1 : c2;
                }
            }
            _viewportChecker.SetPixels32(pixels);
            _viewportChecker.Apply();
        }

        private void DrawPixelGrid(Rect imgRect)
        {
            if (_texture == null)
                return;
            int texW = _texture.width;
            int texH = _texture.height;
            float px = imgRect.width / texW;
            float py = imgRect.height / texH;
            // The grid is skipped when both cell sizes are under 2 screen pixels, where lines
            // would cover the image. It draws texW+1 vertical and texH+1 horizontal lines.
            if (px < 2f && py < 2f)
                return;
            for (int x = 0; x <= texW; x++)
            {
                float vx = imgRect.x + x * px;
                DrawVLine(vx, imgRect.y, imgRect.height, 1f, _lineWhite);
            }
            for (int y = 0; y <= texH; y++)
            {
                float hy = imgRect.y + y * py;
                DrawHLine(hy, imgRect.x, imgRect.width, 1f, _lineWhite);
            }
        }

        private static void DrawCenterCrosshair(Rect imgRect)
        {
            float cx = imgRect.x + imgRect.width * 0.5f;
            DrawHLine(imgRect.y + imgRect.height * 0.5f, imgRect.x, imgRect.width, 2f, _lineGreen);
            DrawVLine(cx, imgRect.y, imgRect.height, 2f, _lineGreen);
        }

        private static void DrawHLine(float y, float x, float width, float thickness, Texture2D tex)
        {
            GUI.DrawTexture(new Rect(x, y - thickness * 0.5f, width, thickness), tex, ScaleMode.StretchToFill);
        }

        private static void DrawVLine(float x, float y, float height, float thickness, Texture2D tex)
        {
            GUI.DrawTexture(new Rect(x - thickness * 0.5f, y, thickness, height), tex, ScaleMode.StretchToFill);
        }

        private void DrawSolidRect(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _solidWhite, ScaleMode.StretchToFill);
            GUI.color = old;
        }

        private void DrawRectPreview(Rect imgRect)
        {
            if (_texture == null || !_shapeDragging)
                return;
            if (_shapeStartX < 0 || _shapeStartY < 0)
                return;
            if (_shapeCurrentX < 0 || _shapeCurrentY < 0)
                return;
            // The corners are normalised, so dragging in any direction previews the same
            // rectangle.
            int minX = Mathf.Min(_shapeStartX, _shapeCurrentX);
            int maxX = Mathf.Max(_shapeStartX, _shapeCurrentX);
            int minY = Mathf.Min(_shapeStartY, _shapeCurrentY);
            int maxY = Mathf.Max(_shapeStartY, _shapeCurrentY);
            int texW = _texture.width;
            int texH = _texture.height;
            float px = imgRect.width / texW;
            float py = imgRect.height / texH;
            float left = imgRect.x + minX * px;
            float right = (maxX - minX + 1) * px + left;
            // Texture rows count up from the bottom and GUI rows count down, so the top edge uses
            // texH-maxY-1. Example: texH 16 and maxY 15 put the top at imgRect.y.
            float top = imgRect.y + (texH - maxY - 1) * py;
            float bottom = (maxY - minY + 1) * py + top;

            Rect screenRect = new Rect(left, top, right - left, bottom - top);
            Color brush = GetEffectiveBrushColor();
            if (_tool == EditorTool.RectFill)
            {
                // Rect Fill previews a 25% wash inside the rectangle. Both rectangle tools draw a
                // border one texture pixel thick at 90% alpha.
                Color fillPreview = new Color(brush.r, brush.g, brush.b, 0.25f);
                DrawSolidRect(screenRect, fillPreview);
            }
            Color border = new Color(brush.r, brush.g, brush.b, 0.9f);
            DrawSolidRect(new Rect(left, top, right - left, py), border);
            DrawSolidRect(new Rect(left, bottom - py, right - left, py), border);
            DrawSolidRect(new Rect(left, top, px, bottom - top), border);
            DrawSolidRect(new Rect(right - px, top, px, bottom - top), border);
        }

        private void DrawLinePreview(Rect imgRect)
        {
            if (_texture == null || !_waitingLineSecond)
                return;
            if (_lineStartX < 0 || _lineStartY < 0)
                return;
            if (_linePreviewX < 0 || _linePreviewY < 0)
                return;
            int texW = _texture.width;
            int texH = _texture.height;
            float px = imgRect.width / texW;
            float py = imgRect.height / texH;
            int x0 = _lineStartX;
            int y0 = _lineStartY;
            int x1 = _linePreviewX;
            int y1 = _linePreviewY;
            int dx = Mathf.Abs(x1 - x0);
            int dy = Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            Color brush = GetEffectiveBrushColor();
            Color preview = new Color(brush.r, brush.g, brush.b, 0.85f);
            // This steps through the same integer line PaintLine will paint and draws one GUI
            // square per texture pixel, so the preview matches the result pixel for pixel.
            while (true)
            {
                float left = imgRect.x + x0 * px;
                float top = imgRect.y + (texH - y0 - 1) * py;
                DrawSolidRect(new Rect(left, top, px, py), preview);
                if (x0 == x1 && y0 == y1)
                    break;
                int e2 = err * 2;
                if (e2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        private enum EditorTool
        {
            Brush,
            Eraser,
            Picker,
            Fill,
            Line,
            RectOutline,
            RectFill
        }

        private void DrawToolButton(Rect rect, string label, EditorTool tool, bool interactive)
        {
            var oldBg = GUI.backgroundColor;
            // The selected tool is tinted green. Choosing any tool cancels a pending line and an
            // ongoing rectangle drag.
            GUI.backgroundColor = _tool == tool
                ? new Color(0.35f, 0.55f, 0.35f, 1f)
                : new Color(0.28f, 0.28f, 0.28f, 1f);
            if (interactive && GUI.Button(rect, label))
            {
                _tool = tool;
                _waitingLineSecond = false;
                _shapeDragging = false;
            }
            else if (!interactive)
                GUI.Box(rect, label);
            GUI.backgroundColor = oldBg;
        }

        private bool IsCanvasToolActive()
        {
            // Canvas tools run only with an image loaded and no pan, divider drag, wheel pick or
            // modal in progress.
            return _texture != null &&
                   !_panning &&
                   !_draggingSplit &&
                   !_pickingColor &&
                   !_showExitDialog &&
                   !_colorWheelFullscreen;
        }

        private static bool UsesStrokeDrag(EditorTool tool)
        {
            return tool == EditorTool.Brush || tool == EditorTool.Eraser;
        }

        private static bool UsesShapeDrag(EditorTool tool)
        {
            return tool == EditorTool.RectOutline || tool == EditorTool.RectFill;
        }

        private bool UsesStrokeDrag() => UsesStrokeDrag(_tool);
        private bool UsesShapeDrag() => UsesShapeDrag(_tool);

        /// <summary>
        /// Maps a viewport point to a texture pixel, returning false when it is off the image. Y is
        /// flipped because GUI rows run down and texture rows run up. Example: for a 32-pixel-high
        /// texture, the top edge (v=0) gives py 31.
        /// </summary>
        private bool TryScreenToPixel(Vector2 mouseInInner, Vector2 innerSize, out int px, out int py)
        {
            px = 0;
            py = 0;
            if (_texture == null)
                return false;
            Rect imgRect = GetImageRect(innerSize);
            if (!imgRect.Contains(mouseInInner))
                return false;
            float u = (mouseInInner.x - imgRect.x) / imgRect.width;
            float v = (mouseInInner.y - imgRect.y) / imgRect.height;
            px = Mathf.Clamp(Mathf.FloorToInt(u * _texture.width), 0, _texture.width - 1);
            py = _texture.height - 1 - Mathf.Clamp(Mathf.FloorToInt(v * _texture.height), 0, _texture.height - 1);
            return true;
        }

        private void BeginStrokeAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            // The snapshot is taken before the first dab, so one undo reverts the whole stroke.
            PushUndoSnapshot();
            _drawing = true;
            _lastPaintX = px;
            _lastPaintY = py;
            PaintPixel(px, py);
            CommitPaintFrame();
        }

        private void ContinueStrokeAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            // Fast drags skip pixels between events. Joining the last and current points with
            // PaintLine keeps the stroke continuous.
            if (_lastPaintX >= 0 && (_lastPaintX != px || _lastPaintY != py))
                PaintLine(_lastPaintX, _lastPaintY, px, py);
            else
                PaintPixel(px, py);
            _lastPaintX = px;
            _lastPaintY = py;
            CommitPaintFrame();
        }

        private void EndDrawing()
        {
            if (!_drawing)
                return;
            _drawing = false;
            _lastPaintX = -1;
            _lastPaintY = -1;
        }

        private void PaintPixel(int x, int y)
        {
            if (_texture == null)
                return;
            // The eraser writes fully transparent black. Both tools replace pixels instead of
            // blending, so a brush at 50% opacity stores 50% alpha directly.
            var color = _tool == EditorTool.Eraser
                ? new Color(0f, 0f, 0f, 0f)
                : GetEffectiveBrushColor();
            int size = Mathf.Max(1, _brushSize);
            // The square is centred on the pixel. For even sizes it extends one more pixel toward
            // higher coordinates: size 4 at x 10 covers 8 to 11. Pixels outside the texture are
            // skipped.
            int half = size / 2;
            int startX = x - half;
            int startY = y - half;
            int endX = startX + size - 1;
            int endY = startY + size - 1;
            for (int py = startY; py <= endY; py++)
            {
                if (py < 0 || py >= _texture.height)
                    continue;
                for (int px = startX; px <= endX; px++)
                {
                    if (px < 0 || px >= _texture.width)
                        continue;
                    _texture.SetPixel(px, py, color);
                }
            }
            _textureDirty = true;
            _hasUnsavedChanges = true;
        }

        private void ApplyPickerAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            Color c = _texture.GetPixel(px, py);
            // Nearly transparent pixels (alpha 0.01 or less) are ignored. Otherwise only RGB is
            // taken, at full alpha, and opacity and tone are left unchanged.
            if (c.a <= 0.01f)
                return;
            _brushColor = new Color(c.r, c.g, c.b, 1f);
            _hexInput = ColorToHex(_brushColor);
            _editorStatus = "Picked #" + _hexInput;
        }

        private void ApplyFillAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            PushUndoSnapshot();
            FloodFill(px, py);
            CommitPaintFrame();
        }

        /// <summary>
        /// A four-way flood fill over an in-memory copy of the pixels. It replaces each connected
        /// pixel that exactly equals the start pixel's Color32, then writes the array back in one
        /// call.
        /// </summary>
        private void FloodFill(int startX, int startY)
        {
            int texW = _texture.width;
            int texH = _texture.height;
            Color32[] pixels = _texture.GetPixels32();
            int startIndex = startY * texW + startX;
            Color32 target = pixels[startIndex];
            Color brush = GetEffectiveBrushColor();
            // Float channels are truncated to bytes, so 0.5 becomes 127. The comparisons below
            // must use these same byte values.
            Color32 fill = new Color32(
                (byte)(Mathf.Clamp01(brush.r) * 255f),
                (byte)(Mathf.Clamp01(brush.g) * 255f),
                (byte)(Mathf.Clamp01(brush.b) * 255f),
                (byte)(Mathf.Clamp01(brush.a) * 255f));
            // If the fill color already equals the target, filled pixels would still match and be
            // pushed again forever, so the fill stops here.
            if (target.r == fill.r && target.g == fill.g && target.b == fill.b && target.a == fill.a)
                return;
            // An explicit stack instead of recursion keeps large areas from overflowing the call
            // stack. Out-of-range neighbours are pushed and then dropped when popped.
            Stack<Vector2Int> stack = new Stack<Vector2Int>();
            stack.Push(new Vector2Int(startX, startY));
            while (stack.Count > 0)
            {
                Vector2Int p = stack.Pop();
                if (p.x < 0 || p.y < 0 || p.x >= texW || p.y >= texH)
                    continue;
                int index = p.y * texW + p.x;
                Color32 c = pixels[index];
                if (c.r != target.r || c.g != target.g || c.b != target.b || c.a != target.a)
                    continue;
                pixels[index] = fill;
                stack.Push(new Vector2Int(p.x + 1, p.y));
                stack.Push(new Vector2Int(p.x - 1, p.y));
                stack.Push(new Vector2Int(p.x, p.y + 1));
                stack.Push(new Vector2Int(p.x, p.y - 1));
            }
            _texture.SetPixels32(pixels);
            _textureDirty = true;
            _hasUnsavedChanges = true;
        }

        private void ApplyLineClick(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            // The first click only records the start and waits. The second click paints the line
            // from the stored start and clears the pending state.
            if (!_waitingLineSecond)
            {
                _waitingLineSecond = true;
                _lineStartX = px;
                _lineStartY = py;
                _linePreviewX = px;
                _linePreviewY = py;
                _editorStatus = "Line: click end point";
                return;
            }
            PushUndoSnapshot();
            PaintLine(_lineStartX, _lineStartY, px, py);
            _waitingLineSecond = false;
            _linePreviewX = -1;
            _linePreviewY = -1;
            _editorStatus = "";
            CommitPaintFrame();
        }

        private void BeginShapeAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
                return;
            // The undo snapshot is taken when the drag begins; the rectangle itself is painted
            // only in EndShapeAt.
            PushUndoSnapshot();
            _shapeDragging = true;
            _shapeStartX = px;
            _shapeStartY = py;
            _shapeCurrentX = px;
            _shapeCurrentY = py;
        }

        private void EndShapeAt(Vector2 mouseInInner, Vector2 innerSize)
        {
            if (!_shapeDragging)
                return;
            _shapeDragging = false;
            _shapeCurrentX = -1;
            _shapeCurrentY = -1;
            // A release off the image ends the drag without painting.
            if (!TryScreenToPixel(mouseInInner, innerSize, out int px, out int py))
            {
                CommitPaintFrame();
                return;
            }
            DrawRectShape(_shapeStartX, _shapeStartY, px, py, _tool == EditorTool.RectFill);
            CommitPaintFrame();
        }

        private void DrawRectShape(int x0, int y0, int x1, int y1, bool filled)
        {
            int minX = Mathf.Min(x0, x1);
            int maxX = Mathf.Max(x0, x1);
            int minY = Mathf.Min(y0, y1);
            int maxY = Mathf.Max(y0, y1);
            // The fill covers every pixel from min to max inclusive. The outline paints the top
            // and bottom rows first, then the side columns without their end rows, so corners are
            // not painted twice. Each point goes through PaintPixel, so brush size thickens the
            // edges.
            if (filled)
            {
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                        PaintPixel(x, y);
                return;
            }
            for (int x = minX; x <= maxX; x++)
            {
                PaintPixel(x, minY);
                PaintPixel(x, maxY);
            }
            for (int y = minY + 1; y < maxY; y++)
            {
                PaintPixel(minX, y);
                PaintPixel(maxX, y);
            }
        }

        /// <summary>
        /// Integer Bresenham line including both ends. Example (0,0) to (3,1): dx 3, dy 1, err 2;
        /// it paints (0,0), (1,0), (2,1), (3,1), changing x on every step and y once.
        /// </summary>
        private void PaintLine(int x0, int y0, int x1, int y1)
        {
            int dx = Mathf.Abs(x1 - x0);
            int dy = Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                PaintPixel(x0, y0);
                if (x0 == x1 && y0 == y1)
                    break;
                int e2 = err * 2;
                if (e2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Apply uploads the CPU pixel changes to the GPU, and it runs once per input event, not
        /// once per pixel. The live preview is pushed only after that upload, so it shows the new
        /// pixels.
        /// </summary>
        private void CommitPaintFrame()
        {
            if (!_textureDirty || _texture == null)
                return;
            _texture.Apply();
            _sprites?.PushLivePreview(_setName, _fileName, _texture);
            _textureDirty = false;
        }

        private void SaveChanges()
        {
            if (_texture == null)
                return;
            // Pending pixel edits are applied before the texture is handed to SaveEditorTexture.
            // The analyzer entry for this file is invalidated afterwards.
            CommitPaintFrame();
            _sprites?.SaveEditorTexture(_setName, _subfolder, _fileName, _texture);
            _hasUnsavedChanges = false;
            PngSpriteAnalyzer.Invalidate(_setName, _subfolder, _fileName);
            _editorStatus = "Saved.";
        }

        private void DiscardChanges()
        {
            // Reloading from disk replaces the texture. The fresh texture is pushed as the live
            // preview so edits shown elsewhere revert too.
            LoadTexture();
            if (_texture != null)
            {
                _texture.Apply();
                _sprites?.PushLivePreview(_setName, _fileName, _texture);
            }
            _hasUnsavedChanges = false;
            ClearHistory();
        }

        private void PushUndoSnapshot()
        {
            if (_texture == null)
                return;
            Color32[] snapshot = _texture.GetPixels32();
            _undoStack.Add(snapshot);
            // The oldest snapshot is dropped beyond 40 steps. Any new edit clears the redo list,
            // because redo no longer follows from the current pixels.
            if (_undoStack.Count > MaxUndoSteps)
                _undoStack.RemoveAt(0);
            _redoStack.Clear();
        }

        private void PerformUndo()
        {
            if (_texture == null || _undoStack.Count == 0)
                return;
            // The current pixels move to the redo list before the older snapshot is restored, so
            // redo can return to them. PerformRedo does the mirror of this.
            _redoStack.Add(_texture.GetPixels32());
            Color32[] prev = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            ApplySnapshot(prev, markUnsaved: true);
        }

        private void PerformRedo()
        {
            if (_texture == null || _redoStack.Count == 0)
                return;
            _undoStack.Add(_texture.GetPixels32());
            Color32[] next = _redoStack[_redoStack.Count - 1];
            _redoStack.RemoveAt(_redoStack.Count - 1);
            ApplySnapshot(next, markUnsaved: true);
        }

        private void ApplySnapshot(Color32[] pixels, bool markUnsaved)
        {
            // A snapshot whose length does not match the current texture size is ignored, so a
            // stale array is never written over a different-sized image.
            if (_texture == null || pixels == null || pixels.Length != _texture.width * _texture.height)
                return;
            _texture.SetPixels32(pixels);
            _texture.Apply();
            _sprites?.PushLivePreview(_setName, _fileName, _texture);
            if (markUnsaved)
                _hasUnsavedChanges = true;
        }

        private void ClearHistory()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }

        private static void EnsureColorWheel()
        {
            if (_colorWheel != null)
                return;
            _colorWheel = new Texture2D(ColorWheelSize, ColorWheelSize, TextureFormat.RGBA32, false);
            _colorWheel.hideFlags = HideFlags.HideAndDontSave;
            _colorWheel.filterMode = FilterMode.Point;
            _colorWheel.wrapMode = TextureWrapMode.Clamp;
            // Hue comes from the angle around the centre and saturation from the distance to it,
            // with value fixed at 1. Texels outside the radius are transparent, so picks there are
            // skipped.
            float cx = ColorWheelSize * 0.5f;
            float cy = ColorWheelSize * 0.5f;
            float r = ColorWheelSize * 0.5f - 1f;
            for (int y = 0; y < ColorWheelSize; y++)
            {
                for (int x = 0; x < ColorWheelSize; x++)
                {
                    float dx = x - cx + 0.5f;
                    float dy = y - cy + 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > r)
                    {
                        _colorWheel.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    float hue = (Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 1f) % 1f;
                    float sat = d / r;
                    _colorWheel.SetPixel(x, y, Color.HSVToRGB(hue, sat, 1f));
                }
            }
            _colorWheel.Apply();
        }

        private void DrawWheelMarker(Rect wheelRect)
        {
            if (!_hasWheelMarker || _colorWheel == null)
                return;
            // Marker texel coordinates are in top-down GUI order, so they scale straight to the
            // drawn rect. A white cross is drawn with a smaller black cross over it, so the marker
            // shows on both light and dark hues.
            float markerX = wheelRect.x + (_wheelMarkerX + 0.5f) / _colorWheel.width * wheelRect.width;
            float markerY = wheelRect.y + (_wheelMarkerY + 0.5f) / _colorWheel.height * wheelRect.height;
            float crossSize = Mathf.Max(5f, wheelRect.width * 0.06f);
            float crossThickness = Mathf.Max(1.5f, wheelRect.width * 0.03f);
            DrawHLine(markerY, markerX - crossSize, crossSize * 2f, crossThickness, _lineWhite);
            DrawVLine(markerX, markerY - crossSize, crossSize * 2f, crossThickness, _lineWhite);
            float innerSize = crossSize * 0.6f;
            float innerThickness = Mathf.Max(1f, crossThickness * 0.75f);
            DrawHLine(markerY, markerX - innerSize, innerSize * 2f, innerThickness, _lineBlack);
            DrawVLine(markerX, markerY - innerSize, innerSize * 2f, innerThickness, _lineBlack);
        }

        private Color GetEffectiveColor(Color baseColor, float opacityPct, float tonePct)
        {
            // Tone below 100 multiplies RGB toward black; above 100 it blends toward white.
            // Example on (1, 0.5, 0): tone 50 gives (0.5, 0.25, 0), and tone 150 gives (1, 0.75,
            // 0.5). Alpha is then set from the opacity percent.
            float toneN = Mathf.Clamp(tonePct, 0f, 200f);
            Color tonedRgb = baseColor;
            if (toneN < 100f)
            {
                float tone = toneN / 100f;
                tonedRgb = new Color(baseColor.r * tone, baseColor.g * tone, baseColor.b * tone, 1f);
            }
            else if (toneN > 100f)
            {
                float light = (toneN - 100f) / 100f;
                tonedRgb = Color.Lerp(baseColor, Color.white, light);
                tonedRgb.a = 1f;
            }
            float alphaN = Mathf.Clamp01(opacityPct / 100f);
            return new Color(tonedRgb.r, tonedRgb.g, tonedRgb.b, alphaN);
        }

        private Color GetEffectiveBrushColor() => GetEffectiveColor(_brushColor, _opacityPercent, _tonePercent);

        private void PickColorAtScreen(Vector2 screenPos, Rect wheelRect)
        {
            // The GUI position is scaled to wheel texels. The row is flipped to read the texture,
            // but the marker keeps the unflipped row for drawing.
            float u = (screenPos.x - wheelRect.x) / wheelRect.width * _colorWheel.width;
            float v = (screenPos.y - wheelRect.y) / wheelRect.height * _colorWheel.height;
            int px = Mathf.Clamp(Mathf.FloorToInt(u), 0, _colorWheel.width - 1);
            int py = Mathf.Clamp(Mathf.FloorToInt(v), 0, _colorWheel.height - 1);
            int textureY = _colorWheel.height - 1 - py;
            Color c = _colorWheel.GetPixel(px, textureY);
            if (c.a <= 0.01f)
                return;
            _brushColor = new Color(c.r, c.g, c.b, 1f);
            _hexInput = ColorToHex(_brushColor);
            _hasWheelMarker = true;
            _wheelMarkerX = px;
            _wheelMarkerY = py;
        }

        private static bool TryParseHexColor(string raw, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            // Whitespace and leading '#' are removed, and three digits are doubled, so "f80"
            // becomes "ff8800". Any other length, or non-hex characters, fails and leaves the
            // brush black in the out value.
            string cleaned = raw.Trim().TrimStart('#');
            if (cleaned.Length == 3)
            {
                cleaned = "" + cleaned[0] + cleaned[0] + cleaned[1] + cleaned[1] + cleaned[2] + cleaned[2];
            }
            if (cleaned.Length != 6)
                return false;
            if (!int.TryParse(cleaned, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                return false;
            float rr = ((rgb >> 16) & 0xFF) / 255f;
            float gg = ((rgb >> 8) & 0xFF) / 255f;
            float bb = (rgb & 0xFF) / 255f;
            color = new Color(rr, gg, bb, 1f);
            return true;
        }

        private static string ColorToHex(Color color)
        {
            // Channels are rounded and clamped to 0..255 and written as six uppercase hex digits
            // with no '#'. Alpha is not included.
            int r = Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
            return $"{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Window-local rects for the three panels plus the divider's x, as built by
        /// GetCanvasLayout.
        /// </summary>
        private struct ContentLayout
        {
            internal Rect leftPanel;
            internal Rect canvas;
            internal Rect colorPanel;
            internal float dividerX;
        }
    }
}
