/*
 * Shows a draggable immediate-mode GUI panel for browsing sprite-set folders, with two extra
 * panels to its right: a body-part model preview and a grid of variants for the part that was
 * clicked. The host calls Toggle or Close to show or hide it, HandleInput once per frame for
 * Escape and hotkey capture, and Draw from its GUI pass. Draw first moves the panel, then draws
 * the main square inside a group at _rect, and then draws the model panels outside that group.
 * State such as the selected set, the open dialog and the capture flag lives in fields: a click
 * sets them in one GUI pass and later passes read them. While a create, delete or capture modal is
 * open, the panel is drawn non-interactive, so only the dialog reacts to clicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Owns only UI state. Every file, folder, hotkey and activation change goes through the
    /// injected services, and _onActivated is invoked with the set name after a switch.
    /// </summary>
    internal sealed class CharacterMenuWindow
    {
        /// <summary>
        /// Set only by Toggle and Close. Draw and HandleInput return at once while this is false.
        /// </summary>
        internal bool Open { get; private set; }

        /// <summary>Kept for callers; the panel is always drawn as one unified square.</summary>
        internal Rect ScreenRect => Open ? _rect : default(Rect);

        /// <summary>
        /// True from the Key button click until a key is captured, Escape is pressed, Clear is
        /// clicked or Close runs.
        /// </summary>
        internal bool IsCapturingHotkey => _capturingHotkey;

        /// <summary>True while a dialog or hotkey capture blocks the panel.</summary>
        internal bool HasModalOpen =>
            _showCreateDialog || _showDeleteDialog || _capturingHotkey;

        /// <summary>
        /// Pixel size of the main square. It is also used for the modal backdrop and as the height
        /// of both outside model panels.
        /// </summary>
        private const float Width = 900f;
        private const float Height = 700f;
        /// <summary>
        /// Besides the title bar, this value sets the height of the drag band in HandleDrag and the
        /// height of the footer box.
        /// </summary>
        private const float TitleBarHeight = 64f;
        private const float CloseBtnSize = 52f;
        private const float NewBtnWidth = 100f;
        private const float RowHeight = 34f;
        private const float FileLineHeight = 26f;
        private const float FooterHeight = 76f;
        /// <summary>Hold delay after opening before the delete confirm button arms.</summary>
        private const float DeleteConfirmDelay = 5f;

        /// <summary>
        /// Screen position of the main square. Only x and y change, through dragging; the size
        /// stays Width by Height.
        /// </summary>
        private Rect _rect = new Rect(160f, 110f, Width, Height);
        private readonly SpriteService _sprites;
        private readonly SpriteSetCreator _creator;
        private readonly SpriteSetDeleter _deleter;
        private readonly SpriteHotkeyStore _hotkeys;
        private readonly PngEditorWindow _pngEditor;
        /// <summary>
        /// Invoked with a set name after activation, after opening the PNG editor, and after a
        /// deleted active set is replaced.
        /// </summary>
        private readonly Action<string> _onActivated;

        /// <summary>
        /// Set by a left mouse-down inside the drag band and cleared by any mouse-up or by Close,
        /// so a drag continues even when the cursor leaves the band.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Shown on the first footer line. Most actions overwrite it, so it always reflects the
        /// last action.
        /// </summary>
        private string _statusMessage = "";

        // Left: set tree
        private string _selectedSet;
        /// <summary>
        /// Scroll position for the set list. It is used only once the rows overflow the list area.
        /// </summary>
        private Vector2 _scrollSets;
        private Vector2 _scrollFiles;

        // Create dialog
        private bool _showCreateDialog;
        /// <summary>
        /// Cleared and the toggle re-enabled each time + New is clicked, so the dialog never
        /// reopens with stale input.
        /// </summary>
        private string _newSetName = "";
        private bool _activateAfterCreate = true;

        // Hotkey capture
        private bool _capturingHotkey;

        // Delete confirmation
        private bool _showDeleteDialog;
        /// <summary>
        /// Captured when Delete is clicked, so the dialog keeps naming the same set even if the
        /// selection changes while it is open.
        /// </summary>
        private string _deleteTarget;
        /// <summary>
        /// Unscaled time, so the five-second countdown keeps running when the game's time scale is
        /// zero.
        /// </summary>
        private float _deleteDialogOpenedAt;

        // Outside model preview window
        private string _modelSelectedPart;
        /// <summary>
        /// Scroll position of the variant grid. It is kept when another part is selected.
        /// </summary>
        private Vector2 _modelVariantsScroll;
        private bool _modelShowAllVariants;

        /// <summary>
        /// Built once, on the first Draw, because they copy GUI.skin styles, which belong to the
        /// GUI pass.
        /// </summary>
        private GUIStyle _fileLineStyle, _filePngStyle, _footerStyle;
        private GUIStyle _warningStyle, _warningNameStyle;
        private GUIStyle _modelPartLabelStyle;
        private GUIStyle _creditStyle;

        /// <summary>
        /// Layout of the preview model. Anchor holds fractions of the preview canvas as x, y, width
        /// and height. NameCandidates are tried in order to pick the file shown in each box.
        /// VariantPrefixes are compared case-insensitively with file names without their extension
        /// to build the variant grid.
        /// </summary>
        private static readonly ModelPartDef[] ModelParts = new[]
        {
            new ModelPartDef
            {
                // Key labels the box and also identifies the selected part. DrawPartVariants looks
                // parts up by Key with FirstOrDefault, so keys must be unique. The left and right
                // arm and hand entries list the same files in different orders, so each side can
                // show a different file when several exist.
                Key = "Head",
                Subfolder = "Head",
                NameCandidates = new[] { "experimentHead.png" },
                Anchor = new Rect(0.43f, 0.10f, 0.14f, 0.14f),
                VariantPrefixes = new[] { "experimenthead", "experimentnosebleed" }
            },
            new ModelPartDef
            {
                Key = "Eyes",
                Subfolder = "Head",
                NameCandidates = new[] { "experimentEyeOpen.png" },
                Anchor = new Rect(0.62f, 0.10f, 0.14f, 0.14f),
                VariantPrefixes = new[] { "experimenteye" }
            },
            new ModelPartDef
            {
                Key = "Upper Torso",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentUpTorso.png" },
                Anchor = new Rect(0.43f, 0.27f, 0.14f, 0.12f),
                VariantPrefixes = new[] { "experimentuptorso" }
            },
            new ModelPartDef
            {
                Key = "Lower Torso",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentDownTorso.png" },
                Anchor = new Rect(0.43f, 0.41f, 0.14f, 0.10f),
                VariantPrefixes = new[] { "experimentdowntorso" }
            },
            new ModelPartDef
            {
                Key = "L Upper Arm",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentUpArm.png", "experimentUpArmB.png", "experimentUpArmF.png" },
                Anchor = new Rect(0.27f, 0.27f, 0.14f, 0.10f),
                VariantPrefixes = new[] { "experimentuparm" }
            },
            new ModelPartDef
            {
                Key = "R Upper Arm",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentUpArm.png", "experimentUpArmF.png", "experimentUpArmB.png" },
                Anchor = new Rect(0.59f, 0.27f, 0.14f, 0.10f),
                VariantPrefixes = new[] { "experimentuparm" }
            },
            new ModelPartDef
            {
                Key = "L Lower Arm",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentDownArm.png" },
                Anchor = new Rect(0.12f, 0.30f, 0.14f, 0.10f),
                VariantPrefixes = new[] { "experimentdownarm" }
            },
            new ModelPartDef
            {
                Key = "R Lower Arm",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentDownArm.png" },
                Anchor = new Rect(0.74f, 0.30f, 0.14f, 0.10f),
                VariantPrefixes = new[] { "experimentdownarm" }
            },
            new ModelPartDef
            {
                Key = "L Hand",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentHandF.png", "experimentHandB.png" },
                Anchor = new Rect(0.02f, 0.30f, 0.10f, 0.09f),
                VariantPrefixes = new[] { "experimenthand" }
            },
            new ModelPartDef
            {
                Key = "R Hand",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentHandB.png", "experimentHandF.png" },
                Anchor = new Rect(0.88f, 0.30f, 0.10f, 0.09f),
                VariantPrefixes = new[] { "experimenthand" }
            },
            new ModelPartDef
            {
                Key = "L Thigh",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentThigh.png" },
                Anchor = new Rect(0.40f, 0.54f, 0.10f, 0.13f),
                VariantPrefixes = new[] { "experimentthigh" }
            },
            new ModelPartDef
            {
                Key = "R Thigh",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentThigh.png" },
                Anchor = new Rect(0.51f, 0.54f, 0.10f, 0.13f),
                VariantPrefixes = new[] { "experimentthigh" }
            },
            new ModelPartDef
            {
                Key = "L Shin",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentCrus.png" },
                Anchor = new Rect(0.40f, 0.68f, 0.10f, 0.14f),
                VariantPrefixes = new[] { "experimentcrus" }
            },
            new ModelPartDef
            {
                Key = "R Shin",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentCrus.png" },
                Anchor = new Rect(0.51f, 0.68f, 0.10f, 0.14f),
                VariantPrefixes = new[] { "experimentcrus" }
            },
            new ModelPartDef
            {
                Key = "L Foot",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentFoot.png" },
                Anchor = new Rect(0.39f, 0.84f, 0.12f, 0.07f),
                VariantPrefixes = new[] { "experimentfoot" }
            },
            new ModelPartDef
            {
                Key = "R Foot",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentFoot.png" },
                Anchor = new Rect(0.50f, 0.84f, 0.12f, 0.07f),
                VariantPrefixes = new[] { "experimentfoot" }
            },
            new ModelPartDef
            {
                Key = "Tail",
                Subfolder = "Body",
                NameCandidates = new[] { "experimentTail.png" },
                Anchor = new Rect(0.68f, 0.48f, 0.24f, 0.18f),
                VariantPrefixes = new[] { "experimenttail" }
            }
        };

        /// <summary>
        /// Static, so it is shared by every window instance. It is keyed by full file path and
        /// filled by LoadTextureForPreview; nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> PreviewTextureCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Stores the services. sprites may be null only here; later methods dereference _sprites
        /// directly.
        /// </summary>
        internal CharacterMenuWindow(
            SpriteService sprites,
            SpriteSetCreator creator,
            SpriteSetDeleter deleter,
            SpriteHotkeyStore hotkeys,
            PngEditorWindow pngEditor,
            Action<string> onActivated)
        {
            _sprites = sprites;
            _creator = creator;
            _deleter = deleter;
            _hotkeys = hotkeys;
            _pngEditor = pngEditor;
            _onActivated = onActivated;
            // The selection starts at the active character, or the empty string when there is no
            // service. RefreshSelection validates it on the first open.
            _selectedSet = sprites?.CurrentCharacter ?? "";
        }

        /// <summary>
        /// Opening always re-runs RefreshSelection, because folders may have been added or removed
        /// while the window was closed.
        /// </summary>
        internal void Toggle()
        {
            if (Open)
            {
                Close();
                return;
            }

            Open = true;
            RefreshSelection();
        }

        /// <summary>
        /// Resets every modal and drag flag so that the next open starts clean, and also closes the
        /// PNG editor that this window opens.
        /// </summary>
        internal void Close()
        {
            Open = false;
            _dragging = false;
            _showCreateDialog = false;
            _capturingHotkey = false;
            _showDeleteDialog = false;
            _deleteTarget = null;
            _pngEditor?.Close();
        }

        /// <summary>
        /// Cancels only one modal per call, in the order delete, create, then capture. It returns
        /// true when something was cancelled, so HandleInput does not use that Escape press for
        /// anything else.
        /// </summary>
        internal bool TryCancelModal()
        {
            if (_showDeleteDialog)
            {
                _showDeleteDialog = false;
                _deleteTarget = null;
                _statusMessage = "Delete cancelled.";
                return true;
            }

            if (_showCreateDialog)
            {
                _showCreateDialog = false;
                return true;
            }

            if (_capturingHotkey)
            {
                _capturingHotkey = false;
                _statusMessage = "Hotkey assign cancelled.";
                return true;
            }

            return false;
        }

        /// <summary>Esc cancels active dialogs / hotkey capture; otherwise captures a pressed key as hotkey.</summary>
        internal void HandleInput()
        {
            // Input is ignored while closed, so hotkey capture cannot run in the background.
            if (!Open)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) && TryCancelModal())
            {
                return;
            }

            if (!_capturingHotkey)
            {
                return;
            }

            // Scans every KeyCode each frame while capturing, and the first key found down in enum
            // order wins. Nothing happens on frames with no key press.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key == KeyCode.Escape)
                {
                    continue;
                }

                if (!Input.GetKeyDown(key))
                {
                    continue;
                }

                // A key owned by another set is rejected and capture stays on, so the user can
                // press a different key. The comparison ignores case, so a set can re-press its
                // own key.
                string conflict = _hotkeys.FindSetForKey(key);
                if (conflict != null && !conflict.Equals(_selectedSet, StringComparison.OrdinalIgnoreCase))
                {
                    _statusMessage = $"{SpriteHotkeyStore.FormatKey(key)} already used by \"{conflict}\".";
                    return;
                }

                // A successful capture saves the key and ends capture in the same frame.
                _hotkeys.SetKey(_selectedSet, key);
                _capturingHotkey = false;
                _statusMessage = $"Hotkey for \"{_selectedSet}\": {SpriteHotkeyStore.FormatKey(key)}";
                return;
            }
        }

        internal void Draw()
        {
            if (!Open)
            {
                return;
            }

            // Runs before BeginGroup, so event positions are in screen space, the same space as
            // _rect.
            HandleDrag();

            // Push and Pop wrap all drawing in try/finally, so the skin is restored even if
            // drawing throws.
            BlackWhiteSkin.Push();
            try
            {
                EnsureStyles();
                GUI.BeginGroup(_rect);
                // The panel is drawn disabled while a modal is open; the dialogs drawn after it
                // appear on top.
                DrawPanel(interactive: !HasModalOpen);
                if (_showCreateDialog)
                {
                    DrawCreateDialog();
                }
                if (_showDeleteDialog)
                {
                    DrawDeleteDialog();
                }
                if (_capturingHotkey)
                {
                    DrawHotkeyCaptureOverlay();
                }
                GUI.EndGroup();
                // Drawn after EndGroup because a GUI group clips its contents to _rect, and the
                // model panels sit to the right of it.
                DrawModelWindow(interactive: !HasModalOpen);
            }
            finally
            {
                BlackWhiteSkin.Pop();
            }
        }

        private void EnsureStyles()
        {
            // All styles are created together, so testing one of them is enough.
            if (_fileLineStyle != null)
            {
                return;
            }

            _fileLineStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Overflow,
                wordWrap = false,
                padding = new RectOffset(8, 4, 2, 2)
            };

            _filePngStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 16,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow,
                wordWrap = false,
                padding = new RectOffset(12, 8, 4, 4)
            };

            _footerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Clip,
                wordWrap = false
            };

            _warningStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip,
                normal = { textColor = new Color(1f, 0.25f, 0.25f, 1f) }
            };

            // Copies _warningStyle, so the set name keeps the red bold text and only changes size,
            // wrapping and alignment.
            _warningNameStyle = new GUIStyle(_warningStyle)
            {
                fontSize = 20,
                wordWrap = false,
                alignment = TextAnchor.MiddleLeft
            };

            _modelPartLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Clip
            };

            _creditStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Clip,
                normal = { textColor = new Color(0.65f, 0.65f, 0.65f, 1f) }
            };
        }

        private void DrawFooter()
        {
            // The footer is 852 by 64 pixels at y 630, so it ends at 694, inside the 700-pixel
            // panel. The first line shows the status and the second shows the root folder path.
            Rect footer = new Rect(24f, 630f, Width - 48f, TitleBarHeight);
            GUI.Box(footer, GUIContent.none);
            GUI.Label(new Rect(footer.x + 10f, footer.y + 6f, footer.width - 20f, 24f), _statusMessage ?? "", _footerStyle);
            GUI.Label(new Rect(footer.x + 10f, footer.y + 32f, footer.width - 20f, 24f), CustomSpritesRoot.Path, _footerStyle);
        }

        /// <summary>
        /// Keeps the current selection if it still exists on disk; otherwise it falls back to the
        /// active character, then to the first listed set, and to the empty string when there are
        /// no sets.
        /// </summary>
        private void RefreshSelection()
        {
            List<string> sets = CustomSpritesRoot.ListCharacterSets();
            if (sets.Count == 0)
            {
                _selectedSet = "";
                return;
            }

            if (string.IsNullOrEmpty(_selectedSet) || !sets.Contains(_selectedSet))
            {
                _selectedSet = _sprites.CurrentCharacter;
            }

            if (string.IsNullOrEmpty(_selectedSet) || !sets.Contains(_selectedSet))
            {
                _selectedSet = sets[0];
            }
        }

        /// <summary>
        /// Dragging is disabled while any modal is open, so a dialog cannot be dragged away from
        /// its own panel.
        /// </summary>
        private void HandleDrag()
        {
            if (_showCreateDialog || _capturingHotkey || _showDeleteDialog)
            {
                return;
            }

            Event e = Event.current;
            if (e == null)
            {
                return;
            }

            // The band runs from just after + New to just before the close button. With _rect.x at
            // 160, dragX is 280 and the right edge is 160 + 900 - 52 - 16 = 992, which gives a
            // width of 712. Mathf.Max keeps the width at 40 or more.
            float dragX = _rect.x + NewBtnWidth + 20f;
            float dragW = (_rect.x + Width - CloseBtnSize - 16f) - dragX;
            Rect dragBand = new Rect(dragX, _rect.y, Mathf.Max(40f, dragW), TitleBarHeight);

            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && dragBand.Contains(e.mousePosition))
                    {
                        _dragging = true;
                        // Consuming the mouse-down stops the title label and controls under the
                        // band from also reacting to it.
                        e.Use();
                    }
                    break;

                case EventType.MouseUp:
                    // Any mouse-up ends the drag, wherever the cursor is.
                    _dragging = false;
                    break;

                case EventType.MouseDrag:
                    if (_dragging)
                    {
                        // Moves by the raw mouse delta. There is no clamping, so the panel can be
                        // moved partly off screen.
                        _rect.x += e.delta.x;
                        _rect.y += e.delta.y;
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>
        /// Coordinates are relative to the group that Draw opened at _rect.
        /// </summary>
        private void DrawPanel(bool interactive = true)
        {
            BlackWhiteSkin.DrawBorder(new Rect(0, 0, Width, Height), 6f);

            Rect newBtn = new Rect(12f, 10f, NewBtnWidth, 44f);
            // When not interactive, a Box is drawn in the same spot, so the layout stays the same
            // but clicks do nothing. The same pattern is used for every control below.
            if (interactive)
            {
                if (GUI.Button(newBtn, "+ New"))
                {
                    _showCreateDialog = true;
                    _newSetName = "";
                    _activateAfterCreate = true;
                    _statusMessage = "";
                }
            }
            else
            {
                GUI.Box(newBtn, "+ New");
            }

            GUI.Label(
                new Rect(NewBtnWidth + 24f, 14f, 668f, 40f),
                "Edit Sprite",
                BlackWhiteSkin.HeaderStyle);

            GUI.Label(
                new Rect(296f, 16f, 180f, 30f),
                "by jalnovio",
                _creditStyle);

            // Placed at x 836, which leaves a 12-pixel margin on the right of the 900-pixel panel.
            Rect closeBtn = new Rect(Width - CloseBtnSize - 12f, 8f, CloseBtnSize, CloseBtnSize);
            if (interactive)
            {
                if (GUI.Button(closeBtn, GUIContent.none))
                {
                    Close();
                }
            }
            else
            {
                GUI.Box(closeBtn, GUIContent.none);
            }

            BlackWhiteSkin.DrawBorder(closeBtn, 4f);
            // The X is inset by 13 pixels on each side, which gives a 26 by 26 mark inside the
            // 52-pixel button.
            BlackWhiteSkin.DrawCloseX(
                new Rect(closeBtn.x + 13f, closeBtn.y + 13f, closeBtn.width - 26f, closeBtn.height - 26f),
                6f);

            BlackWhiteSkin.DrawHLine(new Rect(0, TitleBarHeight, Width, 4f));

            // Shows a dash when no character is active or there is no sprite service.
            string active = string.IsNullOrEmpty(_sprites?.CurrentCharacter) ? "—" : _sprites.CurrentCharacter;
            GUI.Label(new Rect(24f, 72f, Width - 48f, 28f), $"Active: {active}  ·  st1-9 = NumPad default  ·  assign keys below");

            // The explorer spans y 104 to 624, which ends just above the footer at 630.
            DrawExplorer(new Rect(24f, 104f, Width - 48f, 520f), interactive);
            DrawFooter();
        }

        /// <summary>One left-aligned row; highlights when this set is the active preset.</summary>
        private void DrawFolderRow(Rect row, string set, bool interactive)
        {
            // The active set is marked with a leading "* ". Clicking a row only selects it;
            // activation needs the separate button.
            string label = set == _sprites.CurrentCharacter ? $"* {set}" : set;
            if (interactive && GUI.Button(row, label))
            {
                _selectedSet = set;
                return;
            }

            // A click returns early, so the Label is drawn only in non-interactive mode.
            if (!interactive)
                GUI.Label(row, label, _fileLineStyle);
        }

        /// <summary>
        /// A scroll view is used only when the rows overflow the area. The left list area is 476
        /// pixels tall, so 10 sets need 344 pixels and are drawn plainly, while 14 sets need 480
        /// pixels and scroll.
        /// </summary>
        private void DrawFolderList(Rect inner, List<string> sets, bool interactive)
        {
            if (sets.Count == 0)
            {
                GUI.Label(new Rect(inner.x, inner.y, inner.width, 48f), "No sets yet.\nClick + New");
                return;
            }

            float contentH = sets.Count * RowHeight + 4f;
            if (contentH <= inner.height)
            {
                float y = inner.y;
                for (int i = 0; i < sets.Count; i++)
                {
                    Rect row = new Rect(inner.x, y, inner.width, 32f);
                    DrawFolderRow(row, sets[i], interactive);
                    y += RowHeight;
                }

                return;
            }

            // Inside the scroll view, rows use local coordinates and are 24 pixels narrower, which
            // leaves room for the vertical scrollbar.
            _scrollSets = GUI.BeginScrollView(inner, _scrollSets, new Rect(0f, 0f, inner.width - 20f, contentH));
            for (int i = 0; i < sets.Count; i++)
            {
                Rect row = new Rect(0f, i * RowHeight, inner.width - 24f, 32f);
                DrawFolderRow(row, sets[i], interactive);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Splits the 852-pixel area into a 260-pixel set list, a 12-pixel gap and a 580-pixel
        /// detail panel.
        /// </summary>
        private void DrawExplorer(Rect area, bool interactive = true)
        {
            const float leftW = 260f;
            Rect left = new Rect(area.x, area.y, leftW, area.height);
            Rect right = new Rect(area.x + leftW + 12f, area.y, area.width - leftW - 12f, area.height);

            GUI.Box(left, GUIContent.none);
            GUI.Label(new Rect(left.x + 12f, left.y + 8f, left.width - 24f, 24f), "CustomSprites");

            // The sets are listed from disk on every GUI pass, so folders changed outside the game
            // show up without a refresh.
            List<string> sets = CustomSpritesRoot.ListCharacterSets();
            Rect listArea = new Rect(left.x + 8f, left.y + 36f, left.width - 16f, left.height - 44f);
            DrawFolderList(listArea, sets, interactive);

            GUI.Box(right, GUIContent.none);
            DrawDetailPanel(right, interactive);
        }

        /// <summary>
        /// Controls here act on _selectedSet, which may differ from the active character until Use
        /// / Activate is clicked.
        /// </summary>
        private void DrawDetailPanel(Rect rect, bool interactive = true)
        {
            if (string.IsNullOrEmpty(_selectedSet))
            {
                GUI.Label(new Rect(rect.x + 16f, rect.y + 16f, rect.width - 32f, 48f), "Select a folder (left click) or create a new sprite set.");
                return;
            }

            GUI.Label(new Rect(rect.x + 16f, rect.y + 8f, rect.width - 130f, 28f), _selectedSet);

            Rect delete = new Rect(rect.x + rect.width - 110f, rect.y + 6f, 94f, 32f);
            Color prevBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.75f, 0.15f, 0.15f, 1f);
            if (interactive && GUI.Button(delete, "Delete"))
            {
                // Records the target and opening time. The confirm button stays disabled until
                // DeleteConfirmDelay has passed.
                _deleteTarget = _selectedSet;
                _showDeleteDialog = true;
                _deleteDialogOpenedAt = Time.unscaledTime;
            }
            else if (!interactive)
            {
                GUI.Box(delete, "Delete");
            }

            GUI.backgroundColor = prevBg;

            Rect activate = new Rect(rect.x + 16f, rect.y + 44f, 150f, RowHeight);
            if (interactive)
            {
                if (GUI.Button(activate, "Use / Activate"))
                {
                    ActivateSet(_selectedSet);
                }
            }
            else
            {
                GUI.Box(activate, "Use / Activate");
            }

            string keyText = _capturingHotkey ? "Press key... (Esc cancel)" : _hotkeys.GetKeyLabel(_selectedSet);
            Rect keyBtn = new Rect(rect.x + 176f, rect.y + 44f, 220f, RowHeight);
            if (interactive)
            {
                // Only starts capture. HandleInput finishes it on a later frame when a key is
                // pressed.
                if (GUI.Button(keyBtn, _capturingHotkey ? "[ ... ]" : $"Key: {keyText}"))
                {
                    _capturingHotkey = true;
                    _statusMessage = $"Press a key for \"{_selectedSet}\"...";
                }
            }
            else
            {
                GUI.Box(keyBtn, _capturingHotkey ? "[ ... ]" : $"Key: {keyText}");
            }

            Rect clearKey = new Rect(rect.x + 404f, rect.y + 44f, 90f, RowHeight);
            // Clearing also stops any capture in progress.
            if (interactive && GUI.Button(clearKey, "Clear"))
            {
                _hotkeys.ClearKey(_selectedSet);
                _capturingHotkey = false;
                _statusMessage = $"Hotkey cleared for \"{_selectedSet}\".";
            }
            else if (!interactive)
            {
                GUI.Box(clearKey, "Clear");
            }

            Rect filesArea = new Rect(rect.x + 8f, rect.y + 88f, rect.width - 16f, rect.height - 96f);
            // The scroll content height is computed by a separate method that must match the
            // layout of DrawSubfolderBlock, or the list would clip or leave empty space.
            float contentH = ComputeFilesContentHeight(_selectedSet);
            _scrollFiles = GUI.BeginScrollView(filesArea, _scrollFiles, new Rect(0f, 0f, filesArea.width - 16f, contentH));

            float y = 0f;
            y = DrawSubfolderBlock(0f, y, filesArea.width - 24f, "Head", _selectedSet, interactive);
            y = DrawSubfolderBlock(0f, y, filesArea.width - 24f, "Body", _selectedSet, interactive);

            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one folder header and its rows, and returns the y for the next block. The header
        /// takes 30 pixels, each row 26, and 10 pixels follow, so 5 files end at y + 170.
        /// </summary>
        private float DrawSubfolderBlock(float x, float y, float w, string subfolder, string setName, bool interactive)
        {
            List<string> files = CustomSpritesRoot.ListSubfolderFiles(setName, subfolder);
            GUI.Label(new Rect(x + 8f, y, w - 16f, FileLineHeight), $"{subfolder}/  ({files.Count} files)");
            y += 30f;

            int listed = 0;
            const int maxVisible = 60;
            foreach (string file in files)
            {
                // Only reached when a 61st file exists. One "... more files" line replaces the
                // rest, which matches the extra line counted in ComputeFilesContentHeight.
                if (listed >= maxVisible)
                {
                    GUI.Label(new Rect(x + 16f, y, w - 24f, FileLineHeight), "... more files", _fileLineStyle);
                    y += FileLineHeight;
                    break;
                }

                Rect row = new Rect(x + 12f, y, w - 28f, FileLineHeight);
                // PNG files become buttons that open the editor; other files are plain labels.
                if (IsPngFile(file))
                {
                    DrawPngFileRow(row, setName, subfolder, file, interactive);
                }
                else
                {
                    GUI.Label(new Rect(x + 16f, y, w - 24f, FileLineHeight), file, _fileLineStyle);
                }

                y += FileLineHeight;
                listed++;
            }

            return y + 10f;
        }

        /// <summary>
        /// Returns false for null. The check is case-insensitive, so ".PNG" also counts.
        /// </summary>
        private static bool IsPngFile(string fileName)
        {
            return fileName != null && fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Left-aligned row (never centers when window is narrow).</summary>
        private void DrawPngFileRow(Rect row, string setName, string subfolder, string file, bool interactive)
        {
            // Highlighting of the file open in the editor takes priority over the empty-sprite
            // tint.
            bool highlight = _pngEditor.IsShowing(setName, subfolder, file);
            // Checked for every visible PNG row on every GUI pass.
            bool empty = PngSpriteAnalyzer.IsEmptySprite(setName, subfolder, file);
            string label = empty ? $"[empty] {file}" : file;

            Color prevBg = GUI.backgroundColor;
            if (highlight)
            {
                GUI.backgroundColor = new Color(0.55f, 0.55f, 0.55f, 1f);
            }
            else if (empty)
            {
                GUI.backgroundColor = new Color(0.28f, 0.32f, 0.42f, 1f);
            }
            else
            {
                GUI.backgroundColor = new Color(0.38f, 0.38f, 0.38f, 1f);
            }

            // The custom style keeps the text left-aligned even in a narrow button.
            if (interactive && GUI.Button(row, label, _filePngStyle))
            {
                OpenPngEditor(setName, subfolder, file);
            }
            else if (!interactive)
            {
                GUI.Label(row, label, _filePngStyle);
            }

            GUI.backgroundColor = prevBg;
        }

        /// <summary>
        /// Switches the active character to the set before the editor opens. _onActivated runs
        /// whether or not TrySwitchCharacter returns true.
        /// </summary>
        private void OpenPngEditor(string setName, string subfolder, string file)
        {
            _sprites.TrySwitchCharacter(setName);
            _onActivated?.Invoke(setName);
            _pngEditor.Open(setName, subfolder, file);
            _statusMessage = $"Opened \"{subfolder}/{file}\".";
        }

        /// <summary>
        /// Mirrors DrawSubfolderBlock: 30 pixels for each header, 26 per row with at most 60 rows
        /// plus one overflow line, and 10 pixels after each block. With 3 Head files and 70 Body
        /// files this gives 30 + 78 + 10 + 30 + 61 × 26 + 10 = 1744.
        /// </summary>
        private static float ComputeFilesContentHeight(string setName)
        {
            int headFiles = CustomSpritesRoot.ListSubfolderFiles(setName, "Head").Count;
            int bodyFiles = CustomSpritesRoot.ListSubfolderFiles(setName, "Body").Count;
            int headLines = Mathf.Min(headFiles, 60) + (headFiles > 60 ? 1 : 0);
            int bodyLines = Mathf.Min(bodyFiles, 60) + (bodyFiles > 60 ? 1 : 0);
            return 30f + (headLines * FileLineHeight) + 10f + 30f + (bodyLines * FileLineHeight) + 10f;
        }

        /// <summary>
        /// Nothing is drawn without a selected set. The panels start 12 pixels right of the main
        /// square and share its top, so they move with it while dragging.
        /// </summary>
        private void DrawModelWindow(bool interactive)
        {
            if (string.IsNullOrEmpty(_selectedSet))
            {
                return;
            }

            // Outside the main square: viewer left, variants right, same top Y as main window.
            const float viewerW = 430f;
            const float variantsW = 300f;
            const float panelH = Height;
            const float panelGap = 12f;
            // The viewer starts at _rect.x + 912, and the variants panel starts 442 pixels further
            // right, so the outside panels add 742 pixels of width.
            float leftX = _rect.x + Width + panelGap;
            float topY = _rect.y;

            Rect viewerPanel = new Rect(leftX, topY, viewerW, panelH);
            Rect variantsPanel = new Rect(leftX + viewerW + panelGap, topY, variantsW, panelH);

            DrawModelPreviewPanel(viewerPanel, interactive);
            DrawVariantsPanel(variantsPanel, interactive);
        }

        private void DrawModelPreviewPanel(Rect panel, bool interactive)
        {
            // Uses its own group, so the part anchors and mouse positions below are relative to
            // this panel.
            GUI.BeginGroup(panel);

            Color prevColor = GUI.color;
            GUI.color = Color.white;
            BlackWhiteSkin.DrawBorder(new Rect(0, 0, panel.width, panel.height), 4f);
            GUI.Box(new Rect(0, 0, panel.width, panel.height), GUIContent.none);

            GUI.Label(new Rect(10f, 8f, panel.width - 20f, 24f), "Character model preview");

            // Only gray behind the model — no backdrop outside the viewer.
            Rect backgroundRect = new Rect(12f, 36f, panel.width - 24f, panel.height - 48f);
            GUI.backgroundColor = new Color(0.22f, 0.22f, 0.22f, 1f);
            GUI.Box(backgroundRect, GUIContent.none);
            GUI.backgroundColor = Color.white;
            GUI.color = prevColor;
            DrawModelParts(backgroundRect, interactive);

            GUI.EndGroup();
        }

        private void DrawVariantsPanel(Rect panel, bool interactive)
        {
            GUI.BeginGroup(panel);

            Color prevColor = GUI.color;
            GUI.color = Color.white;
            BlackWhiteSkin.DrawBorder(new Rect(0, 0, panel.width, panel.height), 4f);
            GUI.Box(new Rect(0, 0, panel.width, panel.height), GUIContent.none);
            GUI.color = prevColor;
            DrawPartVariants(new Rect(10f, 8f, panel.width - 20f, panel.height - 16f), interactive);

            GUI.EndGroup();
        }

        /// <summary>
        /// Draws one box per ModelParts entry with its resolved texture and label. A left click on
        /// a box selects that part for the variants panel.
        /// </summary>
        private void DrawModelParts(Rect canvas, bool interactive)
        {
            foreach (ModelPartDef part in ModelParts)
            {
                // Lists the subfolder from disk once per part on every GUI pass.
                string partFile = ResolvePartFile(_selectedSet, part);
                // Turns the fractional anchor into pixels. For Head on the 406 by 652 canvas at
                // (12, 36), x is 12 + 406 × 0.43 ≈ 186.6, y is 36 + 652 × 0.10 ≈ 101.2, and the
                // size is about 56.8 by 91.3.
                Rect node = new Rect(
                    canvas.x + (canvas.width * part.Anchor.x),
                    canvas.y + (canvas.height * part.Anchor.y),
                    canvas.width * part.Anchor.width,
                    canvas.height * part.Anchor.height);

                Color prevColor = GUI.color;
                GUI.color = new Color(0.8f, 0.8f, 0.8f, 1f);
                GUI.Box(node, GUIContent.none);
                GUI.color = prevColor;
                BlackWhiteSkin.DrawBorder(node, 1f);

                // A part with no file, or a file that cannot be loaded, keeps only its gray box
                // and label.
                if (!string.IsNullOrEmpty(partFile))
                {
                    Texture2D tex = LoadTextureForPreview(_selectedSet, part.Subfolder, partFile);
                    if (tex != null)
                    {
                        GUI.color = Color.white;
                        GUI.DrawTexture(node, tex, ScaleMode.ScaleToFit, alphaBlend: true);
                        GUI.color = prevColor;
                    }
                }

                GUI.Label(new Rect(node.x, node.yMax - 14f, node.width, 14f), part.Key, _modelPartLabelStyle);

                // The boxes are not buttons, so clicks are read from the raw event. Use() stops
                // the same mouse-down from reaching later controls.
                if (interactive && Event.current != null && Event.current.type == EventType.MouseDown &&
                    Event.current.button == 0 && node.Contains(Event.current.mousePosition))
                {
                    _modelSelectedPart = part.Key;
                    Event.current.Use();
                }
            }
        }

        /// <summary>
        /// Shows the variants of the part chosen in the preview. Clicking a cell opens that file in
        /// the PNG editor.
        /// </summary>
        private void DrawPartVariants(Rect area, bool interactive)
        {
            GUI.Box(area, GUIContent.none);

            if (string.IsNullOrEmpty(_modelSelectedPart))
            {
                GUI.Label(new Rect(area.x + 8f, area.y + 8f, area.width - 16f, 24f), "Click a model part to see variants.");
                return;
            }

            ModelPartDef selected = ModelParts.FirstOrDefault(p => p.Key == _modelSelectedPart);
            if (selected == null)
            {
                // Shows nothing when the stored key matches no part.
                return;
            }

            GUI.Label(new Rect(area.x + 8f, area.y + 6f, area.width - 130f, 22f),
                      $"{selected.Key} variants");

            Rect showAll = new Rect(area.x + area.width - 112f, area.y + 4f, 104f, 24f);
            if (interactive && GUI.Button(showAll, "Show All"))
            {
                // The toggle is shared by all parts, so it stays on when another part is selected.
                _modelShowAllVariants = !_modelShowAllVariants;
            }
            else if (!interactive)
            {
                GUI.Box(showAll, "Show All");
            }

            List<string> variants = CollectVariants(_selectedSet, selected, _modelShowAllVariants);
            if (variants.Count == 0)
            {
                GUI.Label(new Rect(area.x + 8f, area.y + 30f, area.width - 16f, 22f), "No variants found.");
                return;
            }

            Rect varsArea = new Rect(area.x + 6f, area.y + 30f, area.width - 12f, area.height - 36f);
            float cell = 64f;
            float gap = 6f;
            // Fits as many 64-pixel cells with 6-pixel gaps as the width allows, with at least
            // one. The grid is 268 pixels wide, and (268 - 6) / 70 = 3.7, so there are 3 columns.
            // Seven variants then need 3 rows of 90 pixels.
            int cols = Mathf.Max(1, Mathf.FloorToInt((varsArea.width - 6f) / (cell + gap)));
            int rows = Mathf.CeilToInt(variants.Count / (float)cols);
            float contentH = rows * (cell + 20f + gap);
            _modelVariantsScroll = GUI.BeginScrollView(varsArea, _modelVariantsScroll, new Rect(0f, 0f, varsArea.width - 18f, contentH));

            for (int i = 0; i < variants.Count; i++)
            {
                string virtualFile = variants[i];
                string subfolder = selected.Subfolder;
                string fileName = virtualFile;
                // Show All entries carry a "Head/" or "Body/" prefix, which is split at the first
                // slash. Plain names use the part's own subfolder. Requiring slash > 0 ignores a
                // leading slash.
                int slash = virtualFile.IndexOf('/');
                if (slash > 0)
                {
                    subfolder = virtualFile.Substring(0, slash);
                    fileName = virtualFile.Substring(slash + 1);
                }

                int row = i / cols;
                float x = (i % cols) * (cell + gap);
                float y = row * (cell + 20f + gap);
                Rect preview = new Rect(x, y, cell, cell);
                BlackWhiteSkin.DrawBorder(preview, 1f);

                Texture2D tex = LoadTextureForPreview(_selectedSet, subfolder, fileName);
                if (tex != null)
                {
                    GUI.DrawTexture(preview, tex, ScaleMode.ScaleToFit, alphaBlend: true);
                }

                // Names over 12 characters are cut to 12 and followed by "...", so labels fit
                // under the 64-pixel cells.
                string shortName = Path.GetFileNameWithoutExtension(fileName);
                if (shortName.Length > 12)
                {
                    shortName = shortName.Substring(0, 12) + "...";
                }
                GUI.Label(new Rect(x, y + cell, cell, 18f), shortName, _modelPartLabelStyle);

                if (interactive && Event.current != null && Event.current.type == EventType.MouseDown &&
                    Event.current.button == 0 && preview.Contains(Event.current.mousePosition))
                {
                    // Opening a variant also makes its set active, through OpenPngEditor.
                    OpenPngEditor(_selectedSet, subfolder, fileName);
                    Event.current.Use();
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Tries each candidate name in order, ignoring case. If none exists, it falls back to the
        /// first PNG in the subfolder's listing order, and returns null when the folder has no PNG.
        /// </summary>
        private static string ResolvePartFile(string setName, ModelPartDef part)
        {
            List<string> files = CustomSpritesRoot.ListSubfolderFiles(setName, part.Subfolder);
            foreach (string candidate in part.NameCandidates)
            {
                string explicitMatch = files.FirstOrDefault(f => f.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                if (explicitMatch != null)
                {
                    return explicitMatch;
                }
            }

            return files.FirstOrDefault(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only PNG files are used. Show All returns every Head file and then every Body file, each
        /// prefixed with its folder; otherwise the pool is the part's own subfolder.
        /// </summary>
        private static List<string> CollectVariants(string setName, ModelPartDef part, bool showAll)
        {
            List<string> bodyFiles = CustomSpritesRoot.ListSubfolderFiles(setName, "Body")
                .Where(IsPngFile)
                .ToList();
            List<string> headFiles = CustomSpritesRoot.ListSubfolderFiles(setName, "Head")
                .Where(IsPngFile)
                .ToList();

            if (showAll)
            {
                List<string> all = new List<string>(headFiles.Count + bodyFiles.Count);
                all.AddRange(headFiles.Select(f => "Head/" + f));
                all.AddRange(bodyFiles.Select(f => "Body/" + f));
                return all;
            }

            List<string> pool = part.Subfolder == "Head" ? headFiles : bodyFiles;
            if (part.VariantPrefixes == null || part.VariantPrefixes.Length == 0)
            {
                return pool;
            }

            // Compares each prefix with the file name without its extension, ignoring case. For
            // example, "experimentUpArmB.png" becomes "experimentUpArmB", which matches the
            // "experimentuparm" prefix.
            List<string> filtered = pool
                .Where(f => part.VariantPrefixes.Any(prefix =>
                    Path.GetFileNameWithoutExtension(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Prefer matching body-part PNGs. If none are in this set, fall back to the
            // resolved part file, or to the whole pool when there is none.
            if (filtered.Count > 0)
            {
                return filtered;
            }

            // When no file matches a prefix, the list holds just the file the preview resolved, or
            // the whole pool when there is none.
            string partFile = ResolvePartFile(setName, part);
            return string.IsNullOrEmpty(partFile) ? pool : new List<string> { partFile };
        }

        private static Texture2D LoadTextureForPreview(string setName, string subfolder, string file)
        {
            // The existence check runs before the cache lookup, so a file deleted from disk
            // returns null even if it is still cached.
            string fullPath = Path.Combine(CustomSpritesRoot.Path, setName, subfolder, file);
            if (!File.Exists(fullPath))
            {
                return null;
            }

            // Unity's null check also treats destroyed textures as null, so a destroyed cached
            // entry is reloaded.
            if (PreviewTextureCache.TryGetValue(fullPath, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            try
            {
                byte[] data = File.ReadAllBytes(fullPath);
                // A 2 by 2 placeholder. LoadImage resizes it to the decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                // Data that cannot be decoded destroys the placeholder and caches nothing, so the
                // file is tried again on the next pass.
                if (!ImageConversion.LoadImage(tex, data))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                // Point filtering is applied again after LoadImage, so pixel art stays sharp when
                // scaled.
                tex.filterMode = FilterMode.Point;
                PreviewTextureCache[fullPath] = tex;
                return tex;
            }
            catch
            {
                // Any read or decode exception is swallowed and the part is drawn without a
                // texture.
                return null;
            }
        }

        /// <summary>
        /// Drawn inside the main group. The 420 by 260 dialog at (240, 220) is centered on the 900
        /// by 700 panel.
        /// </summary>
        private void DrawCreateDialog()
        {
            DrawModalBackdrop();

            Rect dlg = new Rect(240f, 220f, 420f, 260f);
            BlackWhiteSkin.DrawBorder(dlg, 4f);
            GUI.Box(dlg, GUIContent.none);
            GUI.Label(new Rect(dlg.x + 20f, dlg.y + 16f, dlg.width - 40f, 32f), "New sprite set", BlackWhiteSkin.HeaderStyle);

            GUI.Label(new Rect(dlg.x + 20f, dlg.y + 64f, dlg.width - 40f, 24f), "Folder name:");
            Rect textRect = new Rect(dlg.x + 20f, dlg.y + 88f, dlg.width - 40f, 36f);
            BlackWhiteSkin.DrawBorder(textRect, 1f);
            // The null-coalescing guard keeps TextField from receiving a null string.
            _newSetName = GUI.TextField(textRect, _newSetName ?? "", BlackWhiteSkin.TextFieldStyle);

            _activateAfterCreate = GUI.Toggle(new Rect(dlg.x + 20f, dlg.y + 132f, dlg.width - 40f, 28f), _activateAfterCreate, " Activate after create");

            Rect create = new Rect(dlg.x + 20f, dlg.y + dlg.height - 56f, 160f, 40f);
            // On failure TryCreateSet leaves the dialog open and shows the error, so the name can
            // be corrected.
            if (GUI.Button(create, "Create"))
            {
                TryCreateSet();
            }

            Rect cancel = new Rect(dlg.x + dlg.width - 180f, dlg.y + dlg.height - 56f, 160f, 40f);
            if (GUI.Button(cancel, "Cancel"))
            {
                _showCreateDialog = false;
            }
        }

        /// <summary>
        /// The 480 by 220 dialog at (210, 240) is also centered on the panel. No is on the left and
        /// the disabled-then-armed Yes is on the right.
        /// </summary>
        private void DrawDeleteDialog()
        {
            DrawModalBackdrop();

            Rect dlg = new Rect(210f, 240f, 480f, 220f);
            BlackWhiteSkin.DrawBorder(dlg, 4f);
            GUI.Box(dlg, GUIContent.none);
            GUI.Label(new Rect(dlg.x + 20f, dlg.y + 16f, dlg.width - 40f, 32f), "Delete preset", BlackWhiteSkin.HeaderStyle);

            string target = _deleteTarget ?? _selectedSet ?? "?";
            GUI.Label(
                new Rect(dlg.x + 20f, dlg.y + 56f, dlg.width - 40f, 44f),
                "Are you sure you want to permanently delete this preset?",
                _warningStyle);
            GUI.Label(
                new Rect(dlg.x + 20f, dlg.y + 100f, dlg.width - 40f, 28f),
                $"\"{target}\"",
                _warningNameStyle);

            // Recomputed on every pass. After 1.3 seconds, the countdown is ceil(5 - 1.3) = 4 and
            // the label reads "Yes (4)"; from 5 seconds on, the button is enabled.
            float heldSec = Time.unscaledTime - _deleteDialogOpenedAt;
            bool yesArmed = heldSec >= DeleteConfirmDelay;
            int countdown = yesArmed ? 0 : Mathf.CeilToInt(DeleteConfirmDelay - heldSec);

            Rect no = new Rect(dlg.x + 20f, dlg.y + dlg.height - 56f, 160f, 40f);
            Rect yes = new Rect(dlg.x + dlg.width - 180f, dlg.y + dlg.height - 56f, 160f, 40f);

            Color prevBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.15f, 0.65f, 0.2f, 1f);
            if (GUI.Button(no, "No"))
            {
                _showDeleteDialog = false;
                _deleteTarget = null;
                _statusMessage = "Delete cancelled.";
            }

            GUI.backgroundColor = new Color(0.75f, 0.12f, 0.12f, 1f);
            bool prevEnabled = GUI.enabled;
            GUI.enabled = yesArmed;
            string yesLabel = yesArmed ? "Yes" : $"Yes ({countdown})";
            if (GUI.Button(yes, yesLabel))
            {
                ConfirmDelete();
            }

            GUI.enabled = prevEnabled;
            GUI.backgroundColor = prevBg;
        }

        /// <summary>
        /// Only darkens the panel. Clicks are blocked because Draw passes interactive false while a
        /// capture is active.
        /// </summary>
        private void DrawHotkeyCaptureOverlay()
        {
            DrawModalBackdrop();
        }

        /// <summary>
        /// A translucent black box over the whole main square. It only darkens; it does not consume
        /// clicks itself.
        /// </summary>
        private void DrawModalBackdrop()
        {
            Rect backdrop = new Rect(0, 0, Width, Height);
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.Box(backdrop, GUIContent.none);
            GUI.color = prev;
        }

        /// <summary>
        /// Dialog state is cleared before the delete, so the dialog closes whether or not the
        /// deletion succeeds.
        /// </summary>
        private void ConfirmDelete()
        {
            string name = _deleteTarget ?? _selectedSet;
            _showDeleteDialog = false;
            _deleteTarget = null;

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // On failure the hotkey and the selection are left untouched, and the error or a
            // default message is shown.
            if (!_deleter.TryDelete(name, out string error))
            {
                _statusMessage = error ?? "Delete failed.";
                return;
            }

            _hotkeys.ClearKey(name);

            // Read before RefreshSelection, so the check still sees whether the deleted set was
            // the active one.
            bool wasActive = _sprites.CurrentCharacter == name;
            // The deleted folder is no longer listed, so the selection falls back to the active
            // character or the first remaining set.
            RefreshSelection();

            if (wasActive)
            {
                List<string> sets = CustomSpritesRoot.ListCharacterSets();
                // Switches to the first remaining set and notifies _onActivated only if that
                // switch works. With no sets left, no switch is tried.
                if (sets.Count > 0 && _sprites.TrySwitchCharacter(sets[0]))
                {
                    _onActivated?.Invoke(sets[0]);
                }
            }

            _statusMessage = $"Deleted \"{name}\" permanently.";
        }

        /// <summary>
        /// The creator gets the raw input, but selection and activation use the normalized name
        /// returned by CustomSpritesRoot.NormalizeSetName.
        /// </summary>
        private void TryCreateSet()
        {
            if (!_creator.TryCreate(_newSetName, out string error))
            {
                _statusMessage = error ?? "Create failed.";
                return;
            }

            string normalized = CustomSpritesRoot.NormalizeSetName(_newSetName);
            _showCreateDialog = false;
            _statusMessage = $"Created \"{normalized}\" (template: st2). Assign a hotkey on the right.";
            // Refreshes first, then overrides the selection with the new set, so it is selected
            // even if RefreshSelection picked another one.
            RefreshSelection();
            _selectedSet = normalized;

            if (_activateAfterCreate)
            {
                ActivateSet(normalized);
            }
        }

        /// <summary>
        /// On success the set is selected, the status is updated and the host is notified; on
        /// failure only the status changes.
        /// </summary>
        private void ActivateSet(string setName)
        {
            if (_sprites.TrySwitchCharacter(setName))
            {
                _selectedSet = setName;
                _statusMessage = $"Activated \"{setName}\".";
                _onActivated?.Invoke(setName);
            }
            else
            {
                _statusMessage = $"Could not activate \"{setName}\".";
            }
        }

        /// <summary>
        /// Plain data holder for the ModelParts table, filled once by the static initializer.
        /// </summary>
        private sealed class ModelPartDef
        {
            internal string Key;
            internal string Subfolder;
            internal string[] NameCandidates;
            internal Rect Anchor;
            internal string[] VariantPrefixes;
        }
    }
}
