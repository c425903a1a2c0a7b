/*
 * Builds and drives a screen-space overlay window for tracking item goals: a recommendations
 * strip, a search-and-add row, a scrollable goal list with per-row controls, and a footer. The
 * canvas is created lazily on the first Show and kept across scene loads until Dispose destroys
 * it. Tick runs every frame: it handles arrow keys for the search dropdown and, at most four times
 * a second, asks the model to evaluate rows and recommend areas. A full rebuild happens only when
 * a text signature of that state changes. Every edit goes through the model's goal book, then
 * Changed saves and forces a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PerfectRandom.Sulfur.Core.Items;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WheresMyLoot.Core;

namespace WheresMyLoot.Unity
{
	/// <summary>
	/// The goals window: tracked items, how many are owned, how to craft them and where they drop.
	/// </summary>
	internal sealed class GoalsWindow
	{
		/// <summary>
		/// Window size in canvas units. The layout below places children with absolute offsets
		/// measured against these two values.
		/// </summary>
		private const float W = 660f;
		private const float H = 840f;
		private const float Pad = 10f;

		/// <summary>
		/// Row heights for top-level goals and material rows, and strip heights for the recipe
		/// picker and the remove prompt.
		/// </summary>
		private const float RowH = 60f;
		private const float ChildRowH = 48f;
		private const float VariantH = 30f;
		private const float ConfirmH = 34f;
		/// <summary>
		/// Seconds of unscaled time between model evaluations, so the counts keep updating while
		/// game time is paused.
		/// </summary>
		private const float TickSeconds = 0.25f;
		private const int MaxResults = 8;
		private const int MaxVisibleVariants = 6;

		/// <summary>
		/// Source of the model and of every config value read here (opacity, position, open key,
		/// counting options).
		/// </summary>
		private readonly Plugin plugin;

		private GameObject root;
		private RectTransform panel;
		private TextMeshProUGUI subtitle;
		private TextMeshProUGUI keyLabel;
		private TextMeshProUGUI amountText;
		private RectTransform recsArea;
		private RectTransform listViewport;
		private RectTransform listContent;
		private RectTransform dropdown;
		private TMP_InputField search;
		private Image hideKnob;
		private RectTransform hideTrack;
		private Image panelFill;
		private TextMeshProUGUI ownedNote;

		/// <summary>
		/// Latest evaluated rows and recommendation. They are replaced on each Refresh and read by
		/// the render methods and by the button callbacks.
		/// </summary>
		private List<RowState> rows = new List<RowState>();
		private Recommendation rec = new Recommendation();
		/// <summary>
		/// Current search hits and the index of the highlighted one. Up and down arrows move the
		/// highlight, and Enter or Add submits it.
		/// </summary>
		private List<ItemEntry> results = new List<ItemEntry>();
		private int highlight;
		private int addAmount = 1;

		/// <summary>
		/// Goal whose recipe picker is open, and goal whose remove prompt is showing. Each is null
		/// when nothing is open, and both are part of the signature, so toggling either one forces
		/// a rebuild.
		/// </summary>
		private Goal variantsOpen;
		private Goal confirmRemove;
		private float variantScrollY = -1f; // where the open list is scrolled to (-1 = not yet set)

		/// <summary>
		/// Signature of the last rendered state, and the unscaled time when the next evaluation is
		/// due.
		/// </summary>
		private string lastSignature;
		private float nextTick;

		/// <summary>
		/// Raised by the header's close button. The owner decides what closing means.
		/// </summary>
		public Action RequestClose;

		public GoalsWindow(Plugin plugin)
		{
			this.plugin = plugin;
		}

		/// <summary>
		/// True while the search field has focus, so the owner can keep hotkeys from firing while
		/// the player types.
		/// </summary>
		public bool IsOpen => root != null && root.activeSelf;
		public bool IsTyping => IsOpen && search != null && search.isFocused;
		private GoalsModel Model => plugin.Model;

		/// <summary>
		/// Footer text that names which inventories count toward the owned totals, following the
		/// two counting options.
		/// </summary>
		private string OwnedText() =>
			"Owned = backpack" + (plugin.CountEquipped.Value ? " + equipped" : "")
			                   + (plugin.CountStash.Value ? " + stash" : "");

		// ------------------------------------------------------------------
		// Showing
		// ------------------------------------------------------------------

		public void Show()
		{
			// The first call builds the whole canvas; later calls reuse it.
			if (root == null) Build();

			root.SetActive(true);
			var p = Theme.Panel;
			// Opacity from config is clamped to 0.5–1 and applied only to the panel fill's alpha.
			// A value of 0.2, for example, is shown at 0.5.
			panelFill.color = new Color(p.r, p.g, p.b, Mathf.Clamp(plugin.Opacity.Value, 0.5f, 1f));
			// Read again on every open, like the opacity, so a position edited in the .cfg applies.
			panel.anchoredPosition = new Vector2(plugin.WindowX.Value, plugin.WindowY.Value);
			Ui.SetText(keyLabel, plugin.OpenKey.Value.ToString());
			Ui.SetText(ownedNote, OwnedText());
			// Any open picker or remove prompt is dropped on reopen. The forced refresh then
			// rebuilds everything even if the signature matches the last one.
			variantsOpen = confirmRemove = null;
			Refresh(force: true);
		}

		public void Hide()
		{
			// Nothing to hide before the first Show.
			if (root == null) return;

			// The query is cleared, so the next open starts with an empty box and no stale
			// dropdown.
			if (search != null)
			{
				search.DeactivateInputField(false);
				search.text = "";
			}
			results.Clear();

			// The event system's selection is cleared only when it points inside this window, so a
			// selection elsewhere in the game UI is left alone.
			if (EventSystem.current != null
				&& EventSystem.current.currentSelectedGameObject != null
				&& EventSystem.current.currentSelectedGameObject.transform.IsChildOf(root.transform))
			{
				EventSystem.current.SetSelectedGameObject(null);
			}

			root.SetActive(false);
		}

		public void Dispose()
		{
			// Setting root to null makes IsOpen false and lets a later Show build a fresh canvas.
			if (root != null) UnityEngine.Object.Destroy(root);
			root = null;
		}

		// ------------------------------------------------------------------
		// Per-frame
		// ------------------------------------------------------------------

		public void Tick()
		{
			// Key handling runs every frame; otherwise an arrow press could fall between
			// evaluations and be missed.
			HandleSearchKeys();

			if (Time.unscaledTime < nextTick) return;
			Refresh(force: false);
		}

		private void Refresh(bool force)
		{
			// The next tick is scheduled first, so forced refreshes from button clicks also push
			// back the periodic one.
			nextTick = Time.unscaledTime + TickSeconds;

			// Rows and recommendations are recomputed on every call; only the UI rebuild below is
			// skipped when nothing visible changed.
			rows = Model.Evaluate(plugin.CountEquipped.Value, plugin.CountStash.Value);
			rec = Recommender.Recommend(rows, Model.Drops, 3);

			var signature = Signature();
			if (!force && signature == lastSignature) return;
			lastSignature = signature;

			RenderHeader();
			RenderRecommendations();
			RenderList();
			RenderHideToggle();
		}

		/// <summary>Rebuild the list only when what it shows has changed: an input field loses
		/// its text selection if a rebuild replaces it mid edit.</summary>
		private string Signature()
		{
			// The string joins everything the window draws: the hide flag, the open picker and
			// prompt, each row's identity, target, owned, done state, crafts, recipe name and
			// materials flag, and the recommendation. A null picker or prompt adds nothing between
			// its separators.
			var sb = new StringBuilder();
			sb.Append(Model.Book.HideDone).Append('|');
			sb.Append(variantsOpen?.GetHashCode()).Append('|');
			sb.Append(confirmRemove?.GetHashCode()).Append('|');
			foreach (var r in rows)
			{
				sb.Append(r.Goal.GetHashCode()).Append(':').Append(r.Target).Append('/').Append(r.Owned)
				  .Append(r.Done ? 'D' : '-').Append(r.Crafts).Append(r.Recipe?.Name)
				  .Append(r.Goal.ShowMaterials ? 'M' : '-').Append(';');
			}
			sb.Append('|').Append(rec.State);
			// Each pick adds its area index and its item keys joined by commas.
			foreach (var pick in rec.Picks) sb.Append(pick.Area).Append(string.Join(",", pick.Items)).Append(';');
			return sb.ToString();
		}

		private void Changed()
		{
			// Saves first, then redraws from the saved model.
			Model.Save();
			Refresh(force: true);
		}

		// ------------------------------------------------------------------
		// Building
		// ------------------------------------------------------------------

		private void Build()
		{
			// Fonts are looked up by name, and each call lists alternatives to try. The results
			// are kept on Ui as its shared fonts.
			Ui.Font = GameBridge.FindFont("Fredoka-Medium SDF", "Fredoka-Regular SDF", "Fredoka-SemiBold SDF");
			Ui.FontBold = GameBridge.FindFont("Fredoka-SemiBold SDF", "Fredoka-Medium SDF");

			root = new GameObject("WheresMyLootCanvas",
				typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			root.layer = 5;
			// The canvas survives scene changes, so it is built only once per session unless
			// Dispose destroys it.
			UnityEngine.Object.DontDestroyOnLoad(root);

			var canvas = root.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// A high sorting order draws this overlay above canvases that have lower orders.
			canvas.sortingOrder = 31000;

			var scaler = root.GetComponent<CanvasScaler>();
			// Scales from a 1920×1080 reference, weighting width and height equally, so the
			// 660×840 panel keeps its proportions at other resolutions.
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.matchWidthOrHeight = 0.5f;

			// Right side, vertically centred, like every other game panel.
			panel = Ui.Rect("Window", root.transform);
			panel.anchorMin = panel.anchorMax = new Vector2(1f, 0.5f);
			panel.pivot = new Vector2(1f, 0.5f);
			panel.sizeDelta = new Vector2(W, H);
			// Anchored to the right edge's midpoint with a right-edge pivot, so a position of (0,
			// 0) puts the window flush right and centred vertically.
			panel.anchoredPosition = new Vector2(plugin.WindowX.Value, plugin.WindowY.Value);

			var frame = Ui.Frame(panel, Theme.Amber, Theme.Panel, 1f);
			panelFill = frame.GetComponent<Image>();
			// A raycast target on the fill keeps clicks on the panel body from reaching what lies
			// behind the window.
			panelFill.raycastTarget = true;

			BuildHeader(frame);

			// Vertical layout: the header takes 0–40, the recommendations tab sits at 50 with its
			// cells at 69–131, and the add row is at 143. The goals tab is at 191 and the list
			// starts at 210. The list height is 840 − 2 − 210 − 38 − 10 = 580.
			float y = 50;
			Ui.Tab(frame, "Recommended next", Pad, y);
			recsArea = Ui.Place(Ui.Rect("Recommended", frame), Pad, y + 19, W - 2 - Pad * 2, 62);
			y += 93;

			BuildAddRow(frame, y);
			y += 48;

			Ui.Tab(frame, "Goals", Pad, y);
			y += 19;

			const float footH = 38;
			var listFrame = Ui.Place(Ui.Rect("List", frame), Pad, y, W - 2 - Pad * 2, H - 2 - y - footH - Pad);
			BuildList(listFrame);
			BuildFooter(frame, footH);
			BuildDropdown(frame);
		}

		private void BuildHeader(RectTransform inside)
		{
			const float h = 40;

			// The amber header bar doubles as the drag handle. After each move, the new position
			// is written back to the config values that Show reads.
			var bar = Ui.Place(Ui.Rect("Header", inside), 0, 0, W - 2, h);
			Ui.Image(bar, Theme.Amber, true);

			var drag = bar.gameObject.AddComponent<DragHandle>();
			drag.Target = panel;
			drag.OnMoved = () =>
			{
				plugin.WindowX.Value = panel.anchoredPosition.x;
				plugin.WindowY.Value = panel.anchoredPosition.y;
			};

			// Title, sized to its own text.
			var title = Ui.Label(bar, "Title", "Where's My Loot?!?!", 22, Theme.Ink, true);
			// The title is measured and placed at its own width, plus 2 units so rounding does not
			// clip the last glyph.
			float titleW = Mathf.Ceil(Ui.Width(title)) + 2;
			Ui.Place(title.rectTransform, 14, 0, titleW, h);

			// The subtitle fills the space from the title up to the key pill.
			float right = 14 + titleW + 12;
			subtitle = Ui.Label(bar, "Subtitle", "", 14, new Color(0, 0, 0, 0.7f));
			// The subtitle starts 12 units after the title and ends at 536, just before the key
			// pill at 544. It never gets less than 60 units.
			Ui.Place(subtitle.rectTransform, right, 0, Mathf.Max(60, 536 - right), h);

			var keyPill = Ui.Frame(Ui.Place(Ui.Rect("Key", bar), 544, Pad, 62, 20), Theme.Ink, Theme.Amber, 1.5f);
			// Placeholder text, replaced on every Show with the configured open key.
			keyLabel = Ui.Text(keyPill, "F9", 12, Theme.Ink, true);

			var close = Ui.Place(Ui.Rect("Close", bar), 622, 8f, 26, 24);
			// The close button only raises RequestClose and does not hide the window itself.
			Ui.Button(close, () => RequestClose?.Invoke(), Theme.Ink, Theme.Hex(0x3A2A10));
			Ui.Cross(close, Theme.Amber, 14, 2.5f);
		}

		private void BuildAddRow(RectTransform inside, float y)
		{
			float x = Pad;

			// The box is a <see cref="TMP_InputField"/>: it carries its own caret, selection and
			// keyboard handling.
			const float boxW = 442;
			// The search box is 442 wide, which is the width the dropdown uses (660 − 218), so the
			// results line up under it.
			var searchArea = Ui.Place(Ui.Rect("Search", inside), x, y, boxW, 36);
			// built inactive and only switched on once the field is fully set up
			searchArea.gameObject.SetActive(false);

			var box = Ui.Frame(searchArea, Theme.Line, Theme.Cell, 1f);
			var boxImage = box.GetComponent<Image>();
			boxImage.raycastTarget = true; // TMP_InputField does not enable this itself

			// TMP_InputField can only scroll its text if it has a viewport to scroll; by default
			// that is the field's own rect, which clips nothing, so the text just runs off the
			// edge. A dedicated child with a mask gives it something to clip and slide inside.
			var viewport = Ui.Fill(Ui.Rect("TextArea", box), 12, 2, 8, 2);
			viewport.gameObject.AddComponent<RectMask2D>();

			// resting text and click-to-type text are separate, as in the game's own fields
			var placeholder = Ui.Text(viewport, "Search item to track…", 16, Theme.Text3, false, TextAlignmentOptions.MidlineLeft);
			placeholder.fontStyle = FontStyles.Italic;

			var entry = Ui.Text(viewport, "", 16, Theme.Text, false, TextAlignmentOptions.MidlineLeft);

			// The input field is wired to the viewport, the entry text and the placeholder before
			// the object is activated. When searchArea is switched on below, the field starts with
			// all of its parts in place.
			search = searchArea.gameObject.AddComponent<TMP_InputField>();
			search.textViewport = viewport;
			search.textComponent = entry;
			search.placeholder = placeholder;
			if (Ui.Font != null) search.fontAsset = Ui.Font;
			search.pointSize = 16;
			search.lineType = TMP_InputField.LineType.SingleLine;
			// Limits the query to 48 characters on one line.
			search.characterLimit = 48;
			search.customCaretColor = true;
			search.caretColor = Theme.Amber;
			search.selectionColor = new Color(0.984f, 0.69f, 0.251f, 0.35f);
			search.targetGraphic = boxImage;
			// Navigation is turned off so the arrow keys stay free for moving the result
			// highlight.
			search.navigation = new Navigation { mode = Navigation.Mode.None };
			// Escape and losing focus do not put back or reset the text, so the typed query stays
			// until Hide or Add clears it.
			search.restoreOriginalTextOnEscape = false;
			search.resetOnDeActivation = false;

			// Every edit reruns the search and redraws the dropdown.
			search.onValueChanged.AddListener(OnQuery);
			// Enter adds the highlighted hit.
			search.onSubmit.AddListener(_ => SubmitHighlighted());

			searchArea.gameObject.SetActive(true);
			x += boxW + 8;

			// Amount stepper, 104 wide: a 30-unit minus, a 42-unit value and a 30-unit plus.
			var amount = Ui.Frame(Ui.Place(Ui.Rect("Amount", inside), x, y, 104, 36), Theme.Line, Theme.Cell, 1f);

			const float sideW = 30;

			var minus = Ui.Place(Ui.Rect("Minus", amount), 0, 0, sideW, 34);
			Ui.Button(minus, () => StepAmount(-1), Theme.Clear, Theme.Hover);
			Ui.Text(minus, "−", 20, Theme.Amber, true);

			amountText = Ui.Label(amount, "Value", "1", 17, Theme.Text, true, TextAlignmentOptions.Center);
			Ui.Place(amountText.rectTransform, sideW, 0, 42, 34);

			var plus = Ui.Place(Ui.Rect("Plus", amount), sideW + 42, 0, sideW, 34);
			Ui.Button(plus, () => StepAmount(1), Theme.Clear, Theme.Hover);
			Ui.Text(plus, "+", 20, Theme.Amber, true);
			x += 104 + 8;

			// The Add button takes the remaining width: x = 10 + 442 + 8 + 104 + 8 = 572, so its
			// width is 660 − 2 − 10 − 572 = 76.
			var add = Ui.Place(Ui.Rect("Add", inside), x, y, W - 2 - Pad - x, 36);
			Ui.Primary(add, "Add", 16, SubmitHighlighted);
		}

		private void BuildList(RectTransform frame)
		{
			var box = Ui.Frame(frame, Theme.Line, new Color(0, 0, 0, 0.2f), 1f);
			var scroll = box.gameObject.AddComponent<ScrollRect>();

			listViewport = Ui.Fill(Ui.Rect("Viewport", box), 0, 0, 0, 0);
			listViewport.gameObject.AddComponent<RectMask2D>();
			Ui.Image(listViewport, Theme.Clear, true);

			// Content is anchored and pivoted to the top and stretched across the viewport's
			// width. RenderList sets only its height, which the clamped scroll rect then scrolls
			// over.
			listContent = Ui.Rect("Content", listViewport);
			listContent.anchorMin = new Vector2(0, 1);
			listContent.anchorMax = new Vector2(1, 1);
			listContent.pivot = new Vector2(0.5f, 1);
			listContent.anchoredPosition = Vector2.zero;
			listContent.sizeDelta = new Vector2(0, 0);

			scroll.viewport = listViewport;
			scroll.content = listContent;
			scroll.horizontal = false;
			scroll.vertical = true;
			scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = 40;
			scroll.inertia = false;
		}

		private void BuildFooter(RectTransform inside, float h)
		{
			// The footer sits on the panel's bottom edge, inside the 1-unit frame border, with a
			// 1-unit divider along its top.
			var foot = Ui.Place(Ui.Rect("Footer", inside), 0, H - 2 - h, W - 2, h);
			Ui.Image(Ui.Place(Ui.Rect("Line", foot), 0, 0, W - 2, 1), Theme.Line);

			ownedNote = Ui.Label(foot, "Note", OwnedText(), 13, Theme.Text3);
			Ui.Place(ownedNote.rectTransform, 12, 0, 300, h);

			Ui.Ghost(Ui.Place(Ui.Rect("ClearDone", foot), 552, 7, 96, h - 14),
				"Clear done", 13,
				() =>
				{
					// Passes the current rows to the book's ClearDone, then saves and redraws.
					Model.Book.ClearDone(rows);
					Changed();
				});

			var tog = Ui.Place(Ui.Rect("HideDone", foot), 430, 7, 110, h - 14);
			Ui.Button(tog, () =>
			{
				Model.Book.HideDone = !Model.Book.HideDone;
				Changed();
			}, Theme.Clear, Theme.Hover);

			hideTrack = Ui.Place(Ui.Rect("Track", tog), 4, 5, 28, 14);
			Ui.Frame(hideTrack, Theme.Line, Theme.Clear, 1f);
			// The knob's position and colour are set by RenderHideToggle after each refresh, not
			// here.
			hideKnob = Ui.Image(Ui.Place(Ui.Rect("Knob", hideTrack), 2, 2, 10, 10), Theme.Amber);

			Ui.Place(Ui.Label(tog, "Label", "Hide done", 13, Theme.Text2).rectTransform, 38, 0, 72, h - 14);
		}

		private void BuildDropdown(RectTransform inside)
		{
			// Sits over the list, anchored under the add row: until there is a result it is hidden,
			// so an empty bar never leaves a ghost box open on screen.
			dropdown = Ui.Place(Ui.Rect("Results", inside), Pad, 179, W - 218, Pad);
			dropdown.gameObject.SetActive(false);
		}

		// ------------------------------------------------------------------
		// Rendering
		// ------------------------------------------------------------------

		private void RenderHeader()
		{
			// Only top-level rows (no parent) count toward the tracked and done totals; material
			// rows are left out.
			var roots = rows.Where(r => r.Parent == null).ToList();
			Ui.SetText(subtitle, roots.Count == 0
				? "nothing tracked"
				: $"{roots.Count} tracked · {roots.Count(r => r.Done)} done");
		}

		private void RenderRecommendations()
		{
			// Old cells are removed before any new ones are created, since the area is rebuilt
			// from scratch each time.
			Clear(recsArea);

			if (rec.State != RecommendState.Ok)
			{
				var msg = Ui.Frame(Ui.Fill(Ui.Rect("Message", recsArea), 0, 0, 0, 0), Theme.Line, Theme.Cell, 1f);
				// Each non-Ok state gets one message filling the whole strip. States not named
				// here fall through to the last text.
				string text = rec.State switch
				{
					RecommendState.NoGoals => "Add an item below to get suggestions.",
					RecommendState.AllDone => "All goals done.",
					RecommendState.NoData => "Drop data missing (drop_sources.json): see the mod's README.",
					_ => "What's left is found about the same everywhere, or not in runs at all.",
				};
				var t = Ui.Text(msg, text, 14, Theme.Text2);
				t.textWrappingMode = TextWrappingModes.Normal;
				return;
			}

			// Before the first layout pass the rect can still be zero wide, so the width is taken
			// from the panel constants: 660 − 2 − 20 = 638.
			float cellW = recsArea.rect.width > 0 ? recsArea.rect.width : W - 2 - Pad * 2;
			float colW = cellW / 3;

			// Three slots, always the same shape and spaced the same, so the grid never looks to the
			// player like it lost a column when fewer areas matched.
			for (int i = 0; i < 3; i++)
			{
				// Every cell after the first starts 1 unit earlier and is 1 unit wider, so
				// neighbouring borders overlap into a single line.
				var cell = Ui.Frame(Ui.Place(Ui.Rect("Cell" + i, recsArea),
					i * colW - (i > 0 ? 1 : 0), 0, colW + (i > 0 ? 1 : 0), 62), Theme.Line, Theme.Cell, 1f);
				if (i >= rec.Picks.Count) continue;

				var pick = rec.Picks[i];

				var rank = Ui.Place(Ui.Rect("Rank", cell), 8, 9, 20, 20);
				Ui.Image(rank, i == 0 ? Theme.Amber : i == 1 ? Theme.AmberDim : Theme.AmberDark);
				Ui.Text(rank, (i + 1).ToString(), 12, Theme.Ink, true);

				// pick.Area is an index into the drop data's area names.
				Ui.Place(Ui.Label(cell, "Area", Model.Drops.Areas[pick.Area], 17, Theme.Amber, true).rectTransform,
					34, 5, colW - 42, 28);

				// An empty item list still gets a line of text, so the cell never shows a blank
				// second line.
				var names = pick.Items.Select(GameBridge.NameOf).ToList();
				Ui.Place(Ui.Label(cell, "Helps",
					names.Count == 0 ? "small chance for several goals" : string.Join(" · ", names),
					12.5f, Theme.Text2).rectTransform, Pad, 34, colW - 18, 20);
			}
		}

		private void RenderHideToggle()
		{
			bool on = Model.Book.HideDone;
			// The 10-unit knob sits 2 units from the left when off. When on it moves to 16, which
			// leaves 2 units before the 28-unit track's right edge.
			hideKnob.rectTransform.anchoredPosition = new Vector2(on ? 16 : 2, -2);
			hideKnob.color = on ? Theme.Amber : Theme.Text3;
		}

		private void RenderList()
		{
			Clear(listContent);
			// Same zero-width fallback as the recommendations, here 660 − 20 − 4 = 636.
			float width = listViewport.rect.width > 0 ? listViewport.rect.width : (W - Pad * 2 - 4);
			float y = 0;

			if (rows.Count == 0)
			{
				Ui.Place(Ui.Label(listContent, "Empty", "No goals yet. Search for an item above and press Add.",
					15, Theme.Text3, false, TextAlignmentOptions.Center).rectTransform, 0, 30, width, 30);
				// The placeholder content height keeps the empty message inside the scroll area.
				listContent.sizeDelta = new Vector2(0, 90);
				return;
			}

			bool hidden = Model.Book.HideDone;
			// Rows arrive in tree order. When a done row is hidden, hideUnder takes its depth and
			// every following deeper row is skipped. The first row at that depth or shallower
			// resets it. For depths 0 (done), 1, 2, 0, the middle two are skipped and the last one
			// is drawn.
			int hideUnder = int.MaxValue; // done and hidden: their materials are hidden with them
			bool noneShown = true;

			foreach (var r in rows)
			{
				if (r.Depth > hideUnder) continue;
				hideUnder = int.MaxValue;
				if (hidden && r.Done)
				{
					hideUnder = r.Depth;
					continue;
				}

				// The flag tells RenderRow whether this is the first drawn row, which is the only
				// row drawn without a separator.
				y = RenderRow(r, y, width, noneShown);
				noneShown = false;

				// The picker and the remove prompt are drawn straight under their own row, and
				// each pushes later rows down.
				if (variantsOpen == r.Goal && r.Recipe != null)
				{
					y = RenderVariants(r, y, width);
				}

				if (confirmRemove == r.Goal)
				{
					y = RenderConfirm(r, y, width);
				}
			}

			// Rows exist but all are hidden, so a message stands in for the list.
			if (noneShown)
			{
				Ui.Place(Ui.Label(listContent, "AllHidden", "Everything is done (hidden).",
					15, Theme.Text3, false, TextAlignmentOptions.Center).rectTransform, 0, 30, width, 30);
				y = 90;
			}

			// The content height follows the stacked rows plus a 4-unit margin, which the scroll
			// rect uses to set its range.
			listContent.sizeDelta = new Vector2(0, y + 4);
		}

		/// <summary>One row: check, icon, name, count, and for a parent row the shortcuts.</summary>
		private float RenderRow(RowState r, float y, float width, bool first)
		{
			// Material rows are shorter and indented 26 units per depth level. Every x position
			// below is measured from that indent.
			bool parent = r.Parent == null;
			float h = parent ? RowH : ChildRowH;
			float indent = r.Depth * 26f;

			var row = Ui.Place(Ui.Rect("Row", listContent), 0, y, width, h);
			if (!first)
			{
				// A faint rule at the top of every row but the first.
				Ui.Image(Ui.Place(Ui.Rect("Sep", row), indent, 0, width - indent, 1),
					parent ? Theme.LineFaint : new Color(0.984f, 0.69f, 0.251f, 0.14f));
			}

			var item = GameBridge.Find(r.Goal.Item);
			// Done rows dim their artwork to 45% alpha.
			float rowAlpha = r.Done ? 0.45f : 1f;

			// check box
			const float checkSize = 18;
			var check = Ui.Frame(Ui.Place(Ui.Rect("Check", row), indent + Pad, (h - checkSize) / 2, checkSize, checkSize),
				Theme.Amber, r.Done ? Theme.Amber : Theme.Clear, 1.5f);
			// Clicking the box flips the manual done flag. Whether the row counts as done comes
			// back from the next evaluation.
			Ui.Button(check, () =>
			{
				r.Goal.ManualDone = !r.Goal.ManualDone;
				Changed();
			}, r.Done ? Theme.Amber : Theme.Clear, r.Done ? Theme.Hex(0xFFC867) : Theme.Hover);
			if (r.Done) Ui.Image(Ui.Fill(Ui.Rect("Tick", check), 3, 3, 3, 3), Theme.Ink);

			// icon: game art in a framed slot, a question mark when there is none
			float iconSize = parent ? 42 : 32;
			float iconX = indent + 38;
			var slotRt = Ui.Place(Ui.Rect("Slot", row), iconX, (h - iconSize) / 2, iconSize, iconSize);
			var slot = Ui.Frame(slotRt, Theme.Line, Theme.Cell, 1f);
			// A missing item or a missing sprite both fall back to a question mark.
			var art = item?.artwork;
			if (art != null)
			{
				var icon = Ui.Image(Ui.Fill(Ui.Rect("Art", slot), 3, 3, 3, 3), new Color(1, 1, 1, rowAlpha));
				icon.sprite = art;
				icon.preserveAspect = true;
			}
			else
			{
				Ui.Text(slot, "?", 14, Theme.Text3, true);
			}

			// Width kept at the right for the count block: 156 on parent rows, which also hold the
			// less, more and remove buttons, and 76 on material rows, which show only the value.
			float right = parent ? 156 : 76;
			float nameX = iconX + iconSize + Pad;
			float nameW = width - nameX - right - 6;

			RenderCount(row, r, width - right, h, right, parent, rowAlpha);

			float nameY = parent ? 9 : 5;
			float areasY = parent ? 33 : 26;
			float x = nameX;
			float maxX = nameX + nameW;

			Color? quality = item != null ? GameBridge.QualityColor(item) : null;
			var nameColor = quality ?? Theme.Text;
			if (r.Done) nameColor = Theme.Text3;
			// An unknown item key is still shown, marked as unknown, so its goal can be seen and
			// removed.
			string name = item != null ? GameBridge.NameOf(item) : r.Goal.Item + " (unknown)";
			// room kept free for the chips that follow the name
			float reserved = (r.Recipe != null ? 92 : 0) + (r.VariantCount > 1 ? 104 : 0) + (parent ? 0 : 110);
			x += Text(row, name, x, nameY, Mathf.Max(60, maxX - x - reserved), 20, parent ? 16.5f : 14.5f, nameColor, true) + 8;

			if (!parent)
			{
				string parentName = GameBridge.NameOf(r.Parent.Item);
				x += Text(row, $"for {parentName} · {r.PerCraft} per craft", x, nameY + 2, Mathf.Max(40, maxX - x), 18,
					11.5f, Theme.Text3) + 8;
			}

			// Each chip is added only while enough width is left, checked against maxX before each
			// one, so chips drop off on narrow rows instead of overlapping the count.
			if (r.Recipe != null && x < maxX - 40)
			{
				x += Chip(row, "CRAFTABLE", x, nameY + 1, 18, 10.5f, Theme.Ink, Theme.Amber, null) + 6;

				if (r.VariantCount > 1 && x < maxX - 60)
				{
					// Shows the chosen recipe's 1-based position among all recipes for the item.
					int index = Model.Recipes.For(r.Goal.Item).ToList().IndexOf(r.Recipe) + 1;
					string sign = variantsOpen == r.Goal ? " –" : " +";
					x += Chip(row, $"Recipe {index} of {r.VariantCount}{sign}", x, nameY + 1, 18, 11.5f,
						Theme.Amber, Theme.Clear, () =>
						{
							variantsOpen = variantsOpen == r.Goal ? null : r.Goal;
							// Resets the saved scroll, so the picker opens scrolled near the
							// chosen recipe again.
							variantScrollY = -1f;
							Refresh(true);
						}) + 6;
				}

				if (x < maxX - 50)
				{
					string label = r.Goal.ShowMaterials ? "− Materials" : "+ Materials";
					x += Chip(row, label, x, nameY + 1, 18, 11.5f, Theme.Amber, Theme.Clear, () =>
					{
						// The recipe table is passed along with the new flag, and the book updates
						// the goal's materials from it.
						Model.Book.SetShowMaterials(r.Goal, !r.Goal.ShowMaterials, Model.Recipes);
						Changed();
					}) + 6;
				}
			}

			RenderAreas(row, r, nameX, areasY, maxX);

			return y + h;
		}

		/// <summary>Owned over target with its progress bar; on a parent row also the less, more and
		/// remove buttons (shift steps by ten).</summary>
		private void RenderCount(RectTransform row, RowState r, float x, float h, float w, bool top, float alpha)
		{
			// x is width − w, so the block is right-aligned in the reserved width. On parent rows
			// it runs less (22), value (70), more (22 plus 8 gap) and remove (24).
			float left = x;

			if (top)
			{
				var less = Ui.Place(Ui.Rect("Less", row), left, (h - 24) / 2, 22, 24);
				// Moves the target down by 1, or by 10 with shift. Any bounds are left to
				// SetTarget.
				Ui.Button(less, () => { Model.Book.SetTarget(r.Goal, r.Goal.Target - Step()); Changed(); }, Theme.Clear, Theme.Hover);
				Ui.Text(less, "−", 18, Theme.Amber, true);
				left += 22;
			}

			// Owned over target, centre-aligned (the game's own value columns are).
			float valW = 70;
			var value = Ui.Label(row, "Count", "", 17, r.Done ? Theme.Text3 : Theme.Amber, true, TextAlignmentOptions.Center);
			value.richText = true;
			value.text = $"{r.Owned} <size=13><color=#8E8A82>/ {r.Target}</color></size>";
			Ui.Place(value.rectTransform, left, (h - 34) / 2 - 2, valW, 30);

			// A progress bar under the number
			var track = Ui.Place(Ui.Rect("Bar", row), left + 8, (h - 34) / 2 + 28, valW - 16, 3);
			Ui.Image(track, new Color(1, 1, 1, 0.08f));
			// A target of zero or less counts as a full bar, and done rows always show full. For
			// owned 3 and target 4, the fill is (70 − 16) × 0.75 = 40.5 units.
			float frac = r.Target <= 0 ? 1f : Mathf.Clamp01(r.Owned / (float)r.Target);
			if (r.Done) frac = 1f;
			if (frac > 0) Ui.Image(Ui.Place(Ui.Rect("Fill", track), 0, 0, (valW - 16) * frac, 3),
				r.Done ? Theme.Text3 : Theme.Amber);

			left += valW;

			if (!top) return;

			var more = Ui.Place(Ui.Rect("More", row), left, (h - 24) / 2, 22, 24);
			Ui.Button(more, () => { Model.Book.SetTarget(r.Goal, r.Goal.Target + Step()); Changed(); }, Theme.Clear, Theme.Hover);
			Ui.Text(more, "+", 18, Theme.Amber, true);
			left += 30;

			var remove = Ui.Place(Ui.Rect("Remove", row), left, (h - 24) / 2, 24, 24);
			Ui.Button(remove, () =>
			{
				// only ask when there are materials that could go with it
				if (r.Goal.ShowMaterials && r.Goal.Materials.Count > 0)
				{
					confirmRemove = confirmRemove == r.Goal ? null : r.Goal;
					Refresh(true);
				}
				else
				{
					Model.Book.Remove(r.Goal, false, null);
					// Closes the picker as well if it belonged to the removed goal.
					if (variantsOpen == r.Goal) variantsOpen = null;
					Changed();
				}
			}, Theme.Clear, Theme.Hover);
			Ui.Cross(remove, Theme.Text2, 12, 2);
		}

		/// <summary>Where to look for the row's item, and how many crafts are still left.</summary>
		private void RenderAreas(RectTransform row, RowState r, float x, float y, float maxX)
		{
			// With no drop data at all, one note replaces the ranking.
			if (Model.Drops.IsEmpty)
			{
				Text(row, "no drop data", x, y, maxX - x, 18, 12, Theme.Text3);
				return;
			}

			// Asks for up to three ranked areas for this item. The result says whether the item
			// was found, whether it appears everywhere, the top areas, and how many more tie with
			// them.
			var best = AreaRanking.Rank(Model.Drops, r.Goal.Item, 3);
			// The crafts-left note appears only for a craftable goal that is not done and still
			// needs crafts. One craft gives "1 craft left"; three give "3 crafts left".
			string craftsLeft = r.Recipe != null && !r.Done && r.Crafts > 0
				? $"{r.Crafts} craft{(r.Crafts == 1 ? "" : "s")} left"
				: null;

			if (!best.Found)
			{
				string text = "Not found in runs";
				if (craftsLeft != null) text = text + " · " + craftsLeft;
				Text(row, text, x, y, maxX - x, 18, 12, Theme.Text3);
				return;
			}

			x += Text(row, "Best areas", x, y, 80, 18, 11.5f, Theme.Text3) + 6;

			if (best.Everywhere)
			{
				x += Chip(row, "Everywhere", x, y, 18, 12, Theme.Amber, Theme.Clear, null, Theme.Line) + 6;
			}
			else
			{
				// Area chips are added while at least 40 units remain, then a "+N more" note if
				// tied areas were left out and there is room.
				for (int i = 0; i < best.Top.Count && x < maxX - 40; i++)
				{
					x += AreaChip(row, i, Model.Drops.Areas[best.Top[i]], x, y, maxX - x) + 5;
				}

				if (best.MoreTied > 0 && x < maxX - 40)
				{
					x += Text(row, $"+{best.MoreTied} more", x, y, maxX - x, 18, 11.5f, Theme.Text3) + 6;
				}
			}

			if (craftsLeft != null && x < maxX - 60)
			{
				Text(row, "· " + craftsLeft, x, y, maxX - x, 18, 11.5f, Theme.Text3);
			}
		}

		/// <summary>The open recipe picker under a row: every recipe for the item, scrollable, with
		/// its ingredients, yield and how many crafts it would take.</summary>
		private float RenderVariants(RowState r, float y, float width)
		{
			// left matches the name column, 88 units past the indent. At most six recipes are
			// visible at once. With ten recipes, the box is 22 + 6 × 30 + 2 = 204 tall and the
			// content is 300 tall.
			var variants = Model.Recipes.For(r.Goal.Item);
			float left = r.Depth * 26f + 88;
			float boxW = width - left - 12;
			int visible = Math.Min(variants.Count, MaxVisibleVariants);
			float boxH = 22 + visible * VariantH + 2;

			var box = Ui.Frame(Ui.Place(Ui.Rect("Variants", listContent), left, y, boxW, boxH), Theme.Amber, Theme.Popup, 1f);
			int learned = variants.Count(recipe => recipe.Learned);
			Text(box, $"{variants.Count} recipes · {learned} learned · learned first, then fewest ingredients",
				Pad, 3, boxW - 20, 16, 11, Theme.Text3);

			var view = Ui.Place(Ui.Rect("View", box), 0, 22, boxW - 2, visible * VariantH);
			view.gameObject.AddComponent<RectMask2D>();
			Ui.Image(view, Theme.Clear, true);

			var content = Ui.Rect("Content", view);
			content.anchorMin = new Vector2(0, 1);
			content.anchorMax = new Vector2(1, 1);
			content.pivot = new Vector2(0.5f, 1);
			// The content holds every recipe. The masked view shows visible × 30 of it, and the
			// scroll rect moves the content inside.
			content.sizeDelta = new Vector2(0, variants.Count * VariantH);

			var scroll = view.gameObject.AddComponent<ScrollRect>();
			scroll.viewport = view;
			scroll.content = content;
			scroll.horizontal = false;
			scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = VariantH;
			scroll.inertia = false;

			// open scrolled so the chosen recipe shows, then keep wherever the player scrolls to
			float maxScroll = Math.Max(0f, variants.Count * VariantH - visible * VariantH);
			if (variantScrollY < 0)
			{
				int current = Math.Max(0, IndexOf(variants, r.Recipe));
				variantScrollY = Mathf.Clamp((current - 1) * VariantH, 0, maxScroll);
			}
			content.anchoredPosition = new Vector2(0, Mathf.Clamp(variantScrollY, 0, maxScroll));
			// The picker is rebuilt on every forced refresh. Storing the scroll position here lets
			// the new copy open where the player left the old one.
			scroll.onValueChanged.AddListener(_ => variantScrollY = content.anchoredPosition.y);

			// How many items are still missing. Each recipe's craft count is worked out from this
			// and its yield.
			int need = Math.Max(0, r.Target - r.Owned);
			for (int i = 0; i < variants.Count; i++)
			{
				// A new local for each pass, so each button's callback captures its own recipe
				// rather than the loop index.
				var v = variants[i];
				bool selected = v == r.Recipe;

				var line = Ui.Place(Ui.Rect("Variant" + i, content), 0, i * VariantH, boxW - 2, VariantH);
				Ui.Button(line, () =>
				{
					// Choosing a recipe saves it through the book and closes the picker.
					Model.Book.SetRecipe(r.Goal, v.Name, Model.Recipes);
					variantsOpen = null;
					Changed();
				}, selected ? new Color(0.984f, 0.69f, 0.251f, 0.14f) : Theme.Clear, Theme.Hover);
				if (i > 0) Ui.Image(Ui.Place(Ui.Rect("Sep", line), 0, 0, boxW - 2, 1), Theme.LineFaint);

				// Recipes the player has not learned draw their ingredients and yield at half
				// alpha.
				float alpha = v.Learned ? 1f : 0.5f;
				Ui.Frame(Ui.Place(Ui.Rect("Radio", line), 9, 9, 12, 12), Theme.Amber, selected ? Theme.Amber : Theme.Clear, 1.5f);

				float x = 30;
				foreach (var ingredient in v.Ingredients)
				{
					// Once the line passes boxW − 150, the rest of the ingredients become an
					// ellipsis. That keeps room for the yield, the not-learned chip and the craft
					// count.
					if (x > boxW - 150)
					{
						x += Text(line, "…", x, 6, 20, 18, 13, Theme.Text2);
						break;
					}

					x += Text(line, ingredient.Count + "×", x, 6, 30, 18, 13, Fade(Theme.Text, alpha), true) + 3;

					var sprite = GameBridge.IconOf(ingredient.Item);
					if (sprite != null)
					{
						var ingSlot = Ui.Frame(Ui.Place(Ui.Rect("Ing", line), x, 5, 20, 20), Theme.LineFaint, Theme.Cell, 1f);
						var ingArt = Ui.Image(Ui.Fill(Ui.Rect("Art", ingSlot), 1, 1, 1, 1), new Color(1, 1, 1, alpha));
						ingArt.sprite = sprite;
						ingArt.preserveAspect = true;
						x += 24;
					}

					x += Text(line, GameBridge.NameOf(ingredient.Item), x, 6, 120, 18, 12.5f, Fade(Theme.Text2, alpha)) + Pad;
				}

				x += Text(line, "»", x, 6, 20, 18, 13, Theme.Text3) + 4;
				x += Text(line, "×" + v.Yield, x, 6, 34, 18, 13, Fade(Theme.Amber, alpha), true) + 8;
				if (!v.Learned)
				{
					Chip(line, "NOT LEARNED", x, 6, 17, 9.5f, Theme.Ink, Theme.Text3, null);
				}

				int crafts = CraftMath.Crafts(need, v.Yield);
				Ui.Place(Ui.Label(line, "Crafts", $"{crafts} craft{(crafts == 1 ? "" : "s")}", 11.5f, Theme.Text3,
					false, TextAlignmentOptions.MidlineRight).rectTransform, boxW - 2 - 78, 6, 70, 18);
			}

			return y + boxH + 6;
		}

		/// <summary>
		/// Compares by reference and returns −1 when the recipe is not in the list. The caller
		/// turns that into 0.
		/// </summary>
		private static int IndexOf(IReadOnlyList<RecipeInfo> list, RecipeInfo recipe)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] == recipe) return i;
			}
			return -1;
		}

		/// <summary>The strip under a row that asks whether its materials go with it.</summary>
		private float RenderConfirm(RowState r, float y, float width)
		{
			// Starts at the check box column of the row above and is 30 tall. Returning y + 34
			// leaves a 4-unit gap before the next row.
			float left = r.Depth * 26f + 38;
			var box = Ui.Frame(Ui.Place(Ui.Rect("Confirm", listContent), left, y, width - left - 8, VariantH),
				Theme.Warn, Theme.Popup, 1f);

			float x = Pad;
			x += Text(box, "Remove its materials too?", x, 6, 200, 20, 13, Theme.Text) + 12;
			x += Chip(box, "Remove all", x, 5, 20, 12, Theme.Ink, Theme.Amber, () =>
			{
				// Both buttons remove the goal. "Remove all" passes false with no rows, while
				// "Keep materials" passes true with the current rows to the book's Remove.
				Model.Book.Remove(r.Goal, false, null);
				confirmRemove = null;
				Changed();
			}) + 6;
			x += Chip(box, "Keep materials", x, 5, 20, 12, Theme.Amber, Theme.Clear, () =>
			{
				Model.Book.Remove(r.Goal, true, rows);
				confirmRemove = null;
				Changed();
			}) + 6;
			Chip(box, "Cancel", x, 5, 20, 12, Theme.Text2, Theme.Clear, () =>
			{
				// Cancel only closes the prompt, so nothing is saved.
				confirmRemove = null;
				Refresh(true);
			});

			return y + ConfirmH;
		}

		// ------------------------------------------------------------------
		// Search and adding
		// ------------------------------------------------------------------

		private void OnQuery(string query)
		{
			// Each edit reruns the search, capped at eight hits, and moves the highlight back to
			// the first hit.
			results = ItemSearch.Search(Model.SearchEntries, query, MaxResults);
			highlight = 0;
			RenderDropdown();
		}

		private void HandleSearchKeys()
		{
			// Arrow keys act only while the search field is focused and has hits.
			if (!IsTyping || results.Count == 0) return;

			var keyboard = Keyboard.current;
			if (keyboard == null) return;

			int before = highlight;
			// The highlight stays within the list: down stops at the last hit and up stops at the
			// first. The dropdown is redrawn only when the index actually moves.
			if (keyboard.downArrowKey.wasPressedThisFrame) highlight = Math.Min(results.Count - 1, highlight + 1);
			if (keyboard.upArrowKey.wasPressedThisFrame) highlight = Math.Max(0, highlight - 1);
			if (before != highlight) RenderDropdown();
		}

		private void SubmitHighlighted()
		{
			// With no hits, Enter and the Add button do nothing.
			if (results.Count == 0) return;
			Add(results[Mathf.Clamp(highlight, 0, results.Count - 1)].Key);
		}

		private void Add(string key)
		{
			// Adds the item with the stepper's amount. The stepper and query are then reset so the
			// next add starts from 1 with an empty box.
			Model.Book.Add(key, addAmount);
			addAmount = 1;
			amountText.text = "1";
			search.text = "";
			results.Clear();
			RenderDropdown();
			Changed();
		}

		private void StepAmount(int dir)
		{
			// Steps by 1, or 10 with shift, within 1 to the book's maximum target. From 1, shift
			// plus minus gives −9, which clamps to 1.
			addAmount = Mathf.Clamp(addAmount + dir * Step(), 1, GoalBook.MaxTarget);
			amountText.text = addAmount.ToString();
		}

		/// <summary>1, or 10 while shift is held.</summary>
		private static int Step()
		{
			// Returns 1 when there is no keyboard or neither shift key is held; otherwise 10.
			var keyboard = Keyboard.current;
			if (keyboard == null || !keyboard.leftShiftKey.isPressed && !keyboard.rightShiftKey.isPressed) return 1;
			return 10;
		}

		private void RenderDropdown()
		{
			// With no hits, the dropdown is hidden rather than left open as an empty box.
			Clear(dropdown);
			if (results.Count == 0)
			{
				dropdown.gameObject.SetActive(false);
				return;
			}

			dropdown.gameObject.SetActive(true);
			// Moving it to the last sibling draws it above the goal list, which was created
			// earlier under the same frame.
			dropdown.SetAsLastSibling();
			float width = dropdown.sizeDelta.x;
			// Each hit takes 34 units plus a 2-unit border, so eight hits make a 274-unit tall
			// dropdown.
			dropdown.sizeDelta = new Vector2(width, results.Count * 34 + 2);

			var box = Ui.Frame(Ui.Fill(Ui.Rect("Box", dropdown), 0, 0, 0, 0), Theme.Amber, Theme.Popup, 1f);
			box.GetComponent<Image>().raycastTarget = true;

			for (int i = 0; i < results.Count; i++)
			{
				// A new local for each pass, so each hit's callback adds its own key.
				var entry = results[i];
				var item = GameBridge.Find(entry.Key);

				var line = Ui.Place(Ui.Rect("Result" + i, box), 0, i * 34, width - 2, 34);
				Ui.Button(line, () => Add(entry.Key), i == highlight ? Theme.Hover : Theme.Clear,
					new Color(0.984f, 0.69f, 0.251f, 0.25f));

				var slot = Ui.Frame(Ui.Place(Ui.Rect("Slot", line), 8, 4, 26, 26), Theme.LineFaint, Theme.Cell, 1f);
				if (item?.artwork != null)
				{
					var icon = Ui.Image(Ui.Fill(Ui.Rect("Art", slot), 2, 2, 2, 2), Color.white);
					icon.sprite = item.artwork;
					icon.preserveAspect = true;
				}

				float x = 44;
				bool craftable = Model.Recipes.IsCraftable(entry.Key);
				const float catW = 96;
				Color? quality = item != null ? GameBridge.QualityColor(item) : null;
				// The name's width leaves room for the 96-unit category column and, when the item
				// is craftable, a further 90 for its chip.
				x += Text(line, entry.Name, x, 7, width - x - catW - (craftable ? 90 : 10), 20, 15,
					quality ?? Theme.Text, true) + 8;
				if (craftable)
				{
					Chip(line, "CRAFTABLE", x, 8, 18, 10.5f, Theme.Ink, Theme.Amber, null);
				}

				Ui.Place(Ui.Label(line, "Cat", entry.Category, 11.5f, Theme.Text3, false, TextAlignmentOptions.MidlineRight)
					.rectTransform, width - 2 - catW - Pad, 7, catW, 20);
			}
		}

		// ------------------------------------------------------------------
		// Helpers
		// ------------------------------------------------------------------

		/// <summary>A left-aligned label sized to its text, at most <paramref name="maxW"/> wide.
		/// Returns the width it took.</summary>
		private static float Text(RectTransform parent, string text, float x, float y, float maxW, float h, float size,
			Color color, bool bold = false)
		{
			// The label is measured and then placed at its text width plus 1, capped at maxW. A
			// negative maxW gives 0 width.
			var label = Ui.Label(parent, "T", text, size, color, bold);
			float w = Mathf.Min(Mathf.Max(0, maxW), Mathf.Ceil(Ui.Width(label)) + 1);
			Ui.Place(label.rectTransform, x, y, w, h);
			return w;
		}

		/// <summary>A pill with centred bold text: filled, or outlined when the fill is clear.
		/// Returns its width.</summary>
		private static float Chip(RectTransform parent, string text, float x, float y, float h, float size,
			Color textColor, Color fill, Action onClick, Color? border = null)
		{
			// The label is created first only to measure its text, then moved into the chip once
			// the chip is sized. The chip is the text width plus 14.
			var label = Ui.Label(parent, "ChipText", text, size, textColor, true, TextAlignmentOptions.Center);
			float w = Mathf.Ceil(Ui.Width(label)) + 14;
			var chip = Ui.Place(Ui.Rect("Chip", parent), x, y, w, h);

			// A fill with almost no alpha gives an outlined pill with a border in the given
			// colour, or the text colour if none is given. Any other fill gives a solid pill.
			bool outlined = fill.a < 0.01f;
			var inner = outlined ? Ui.Frame(chip, border ?? textColor, Theme.Clear, 1f) : chip;
			if (!outlined) Ui.Image(chip, fill);
			if (onClick != null)
			{
				Ui.Button(inner, onClick, outlined ? Theme.Clear : fill, outlined ? Theme.Hover : Theme.Hex(0xFFC867));
			}

			// Reparenting with worldPositionStays false keeps the label's local layout. Fill then
			// stretches it over the chip.
			label.transform.SetParent(inner, false);
			Ui.Fill(label.rectTransform, 0, 0, 0, 0);
			return w;
		}

		/// <summary>An area name with its rank badge. Returns its width.</summary>
		private static float AreaChip(RectTransform parent, int rank, string area, float x, float y, float maxW)
		{
			// The text is capped at maxW − 30, but never below 30. The chip adds 28 for the rank
			// badge and padding.
			var label = Ui.Label(parent, "Area", area, 12, Theme.Text2);
			float textW = Mathf.Min(Mathf.Ceil(Ui.Width(label)) + 1, Mathf.Max(30, maxW - 30));
			float w = textW + 28;

			var chip = Ui.Frame(Ui.Place(Ui.Rect("AreaChip", parent), x, y, w, 18), Theme.LineFaint, Theme.Cell, 1f);
			var badge = Ui.Place(Ui.Rect("Badge", chip), 2, 1, 15, 15);
			// The badge colour shows the rank: amber for first, dimmer for second, darkest for any
			// lower rank.
			Ui.Image(badge, rank == 0 ? Theme.Amber : rank == 1 ? Theme.AmberDim : Theme.AmberDark);
			Ui.Text(badge, (rank + 1).ToString(), 10, Theme.Ink, true);

			label.transform.SetParent(chip, false);
			Ui.Place(label.rectTransform, 21, 0, textW, 16);
			return w;
		}

		/// <summary>
		/// Multiplies the colour's own alpha rather than replacing it.
		/// </summary>
		private static Color Fade(Color c, float alpha) => new Color(c.r, c.g, c.b, c.a * alpha);

		private static void Clear(RectTransform rt)
		{
			// Children are removed from the last to the first. Each one is deactivated before
			// Destroy, because Destroy only takes effect at the end of the frame and the old copy
			// would otherwise still draw next to its replacement.
			for (int i = rt.childCount - 1; i >= 0; i--)
			{
				var child = rt.GetChild(i).gameObject;
				child.SetActive(false);
				UnityEngine.Object.Destroy(child);
			}
		}
	}
}
