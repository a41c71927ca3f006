/*
 * Drives the warehouse search page, which switches between a keyboard mode showing suggestion
 * buttons and a results mode listing models. Each typed change asks WarehouseData for suggestions,
 * and a reply is applied only if the keyboard is still shown and the field still holds that query.
 * Results come from a per-query search result that fetches pages on request and calls
 * ShowResultPage again to redraw. Icon textures carry over from one drawing to the next through
 * current_icons, and any missing ones are filled in by a coroutine. A special private-models entry
 * switches the search to private models.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4.Dialog
{
	public class SettingsWarehouse : PageDlg
	{
		/// <summary>
		/// Shown in the search field and compared against it to choose the private-model search;
		/// for suggestions it counts as an empty query.
		/// </summary>
		const string PRIVATE_MODELS = "private models ⌂";


		public RectTransform contentRtr;
		public InputFieldWithClick searchInputField;
		public RectTransform keyboardBox;

		public RectTransform suggestionsRect;
		public Text suggestionsError;
		public Button suggestionsButtonPrefab;
		/// <summary>
		/// The last trimmed text sent for suggestions, so unchanged text does not query again.
		/// </summary>
		string _last_search_value;


		public Transform componentItemPrefab;
		public float marginTop;
		public float marginBottom;
		public float componentItemHeight;
		public float minScroll;
		public Transform waitIconPrefab;
		public Transform loadMoreBtnPrefab;

		/// <summary>
		/// Textures keyed by model and carried across redraws, so a model keeps its texture; any
		/// texture not carried over is destroyed.
		/// </summary>
		Dictionary<WarehouseData.WarehouseModel, Texture2D> current_icons;
		/// <summary>
		/// The wait icon at the end of the list, or null when none is shown.
		/// </summary>
		Transform wait_tr;



		public override void PreparePanel()
		{
			// Resets to keyboard mode only when the field is empty; otherwise the previous state
			// stays.
			if (string.IsNullOrWhiteSpace(searchInputField.text))
				SearchFieldClear();
		}

		void SetSuggestions(string suggestions_string)
		{
			var child_count = suggestionsRect.childCount;
			// Children are reused as buttons, one per line plus a trailing private-models button,
			// so extra children beyond lines+1 are destroyed from the end. Example: 5 children and
			// 2 lines keep 3 and destroy 2.
			string[] lines = suggestions_string.Split(new char[1] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			int remove_after = lines.Length + 1;
			while (child_count > remove_after)
				Destroy(suggestionsRect.GetChild(--child_count).gameObject);

			suggestionsError.gameObject.SetActive(false);

			float x1 = 0;
			float x2 = 0;
			Rect suggestionsOuterRect = suggestionsRect.rect;
			TextGenerationSettings tgen_settings = suggestionsButtonPrefab.GetComponentInChildren<Text>().GetGenerationSettings(suggestionsRect.rect.size);
			TextGenerator tgen = new TextGenerator();

			for (int i = 0; i < lines.Length; i++)
			{
				Button btn = set_button(i, lines[i]);

				Vector3 localPosition;
				float btn_width = tgen.GetPreferredWidth(lines[i], tgen_settings) + 30;
				// The first row leaves 108+34 on the right for the private-models button, and the
				// second row, one height lower, uses the full width. A button that fits neither
				// row is hidden. Each width gets 30 of padding, with 40 between buttons.
				if (x1 + btn_width <= suggestionsOuterRect.width - 108 - 34)
				{
					localPosition = new Vector3(x1, 0, 0);
					x1 += btn_width + 40;
				}
				else if (x2 + btn_width < suggestionsOuterRect.width)
				{
					localPosition = new Vector3(x2, -suggestionsOuterRect.height, 0);
					x2 += btn_width + 40;
				}
				else
				{
					btn.gameObject.SetActive(false);
					continue;
				}
				set_button_transform(btn, btn_width, localPosition);
			}

			// The trailing button shows only a large house glyph while suggestions exist; with
			// none, it shows the full label and is widened by that text's measured width.
			string btn_text = "<size=70>⌂</size>";
			float btn_width2 = 102;
			if (lines.Length == 0)
			{
				btn_text = PRIVATE_MODELS;
				btn_width2 += tgen.GetPreferredWidth(" private models ", tgen_settings);
			}
			var lastbtn = set_button(lines.Length, btn_text, private_models: true);
			set_button_transform(lastbtn, btn_width2, new Vector3(suggestionsOuterRect.width - btn_width2, 0, 0));

			// Reuses the child at index i when one exists, so its click listener is added only
			// once, when the button is first instantiated. The listener reads the text at click
			// time; supportRichText is true only on the private-models button, so that flag makes
			// a click put the marker into the field instead of the glyph markup.
			Button set_button(int i, string text = null, bool private_models = false)
			{
				Button button;
				if (i < child_count)
				{
					button = suggestionsRect.GetChild(i).GetComponent<Button>();
					button.gameObject.SetActive(true);
				}
				else
				{
					button = Instantiate(suggestionsButtonPrefab, suggestionsRect);
					button.onClick.AddListener(delegate
					{
						var txt = button.GetComponentInChildren<Text>();
						string cur_text = txt.supportRichText ? PRIVATE_MODELS : txt.text;
						searchInputField.text = cur_text;
						ShowResults();
					});
				}

				Text btn_txt = button.GetComponentInChildren<Text>();
				btn_txt.supportRichText = private_models;
				btn_txt.text = text;
				return button;
			}
		}

		void SetSuggestionsError(string error)
		{
			// An error removes every button, the private-models one included, and shows only the
			// message.
			var child_count = suggestionsRect.childCount;
			while (child_count > 0)
				Destroy(suggestionsRect.GetChild(--child_count).gameObject);

			suggestionsError.gameObject.SetActive(true);

			suggestionsError.text = "Network problem — " + error;
		}

		static void set_button_transform(Button button, float width, Vector3 pos)
		{
			var buttontrans = button.transform as RectTransform;
			buttontrans.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
			buttontrans.localPosition = pos;
		}

		public void SearchFieldValueChanged(string value)
		{
			if (value == PRIVATE_MODELS)
				value = "";
			else
				value = value.Trim();

			if (value != _last_search_value)
			{
				_last_search_value = value;
				// The reply is dropped unless the keyboard is still shown and the trimmed field
				// text still equals this query, so a late reply for older text cannot overwrite
				// newer suggestions.
				WarehouseData.QuerySuggestions(value, delegate (bool error, string suggestions)
				{
					SceneLoader.OneShotEvent(delegate
					{
						if (IsKeyboardBoxActive() && searchInputField.text.Trim() == value)
						{
							if (error)
								SetSuggestionsError(suggestions);
							else
								SetSuggestions(suggestions);
						}
					});
				});
			}
		}

		public void SearchFieldClear()
		{
			searchInputField.text = "";
			_last_search_value = "";
			SetSuggestions("");
			ShowKeyboard();
		}


		bool IsKeyboardBoxActive()
		{
			// Unity's bool conversion is false once searchInputField has been destroyed, which
			// ends the check early.
			return searchInputField && keyboardBox.gameObject.activeInHierarchy;
		}

		void ShowKeyboard()
		{
			PopulationDlg.DestroyContent(contentRtr);

			keyboardBox.gameObject.SetActive(true);

			var wholes_area = contentRtr.parent.GetComponent<GraphicWithClick>();
			// In keyboard mode, a press anywhere in the results area switches to results.
			wholes_area.onPointerDown = ShowResults;

			// The marker is cleared so the user types into an empty field.
			if (searchInputField.text == PRIVATE_MODELS)
				searchInputField.text = "";
			searchInputField.Select();
		}

		void ShowResults()
		{
			keyboardBox.gameObject.SetActive(false);

			// In results mode, clicking the field or the search area goes back to the keyboard.
			searchInputField.onClick = ShowKeyboard;

			var search_area = searchInputField.transform.parent;
			var button_pressables = search_area.GetComponentInChildren<GraphicWithClick>();
			button_pressables.onPointerDown = ShowKeyboard;

			ShowResultPage();
		}

		public void OnPressedEnter(object arg)  // from the keyboardBox in Unity
		{
			ShowResults();
		}

		void ShowResultPage()
		{
			if (!this || !gameObject)   // this can be called as another coroutine's side-effect after the dialog was closed
				return;

			PopulationDlg.DestroyContent(contentRtr);
			wait_tr = null;

			string query_string = searchInputField.text.Trim();
			if (query_string == "")
				return;

			// The first time a query is drawn, its first page is requested with ShowResultPage as
			// the redraw callback and CancelWaitIcon as the second callback; requested then
			// exceeds got, so the wait icon appears below.
			var search_result = WarehouseData.GetSearchResult(query_string, query_string == PRIVATE_MODELS);
			if (search_result.requested_pages == 0)
				search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);
			int model_count = search_result.models.Length;
			var new_icons = new Dictionary<WarehouseData.WarehouseModel, Texture2D>();
			var list_comp_items = new List<Transform>();
			bool missing_icons = false;

			float content_height = model_count * componentItemHeight;
			float containing_height = (contentRtr.parent as RectTransform).rect.height;

			// Sized the same way as the scenes page: at least the viewport plus minScroll.
			contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(marginBottom + content_height + marginTop, containing_height + minScroll));

			float uiy = - marginTop;
			for (int i = 0; i < model_count; i++)
			{
				var mdl = search_result.models[i];
				uiy -= componentItemHeight;

				var compItem = Instantiate(componentItemPrefab, contentRtr);
				compItem.localPosition = new Vector3(0, uiy, 0);
				compItem.GetComponentInChildren<Text>().text = mdl.name;
				compItem.Find("Author").GetComponent<Text>().text = "by " + mdl.author;
				if (mdl.model_size > 0)
				{
					var hint = compItem.gameObject.AddComponent<HintInPopupDialog>();
					hint.hint = T_PlaceWarehouseModel.GetModelSizeHint(mdl.model_size);
				}

				list_comp_items.Add(compItem);

				var btn2 = compItem.GetComponent<GraphicWithClick>();
				btn2.onPointerDown = delegate { StartCoroutine(PlaceWarehouseModel(PopupDialogCanvas.most_recent_ctrl, compItem, mdl)); };
				// Rows alternate between alpha 0.4 and 0.6 to form stripes.
				btn2.color = new Color(1, 1, 1, i % 2 == 0 ? 0.4f : 0.6f);

				Texture2D passed_icon;
				// An icon already loaded for this model is reused rather than decoded again.
				if (current_icons != null && current_icons.TryGetValue(mdl, out passed_icon))
				{
					new_icons[mdl] = passed_icon;
					ApplyIcon(compItem, passed_icon);
				}
				else
					missing_icons = true;
			}

			// Textures from the previous drawing that no row reused are destroyed here.
			if (current_icons != null)
			{
				foreach (var kv in current_icons)
					if (!new_icons.ContainsKey(kv.Key))
						Destroy(kv.Value);
			}
			this.current_icons = new_icons;

			if (missing_icons)
			{
				/*
				 * The thumbnails of the new icons are installed from a coroutine that leaves one
				 * free frame between each icon.  This keeps the main thread responsive and the
				 * icons come up progressively.
				 */
				SceneLoader.StartCustomCoroutine(AddMissingIcons(search_result, list_comp_items));
			}


			// While pages are pending, a wait icon closes the list; otherwise a load-more button
			// does. Pressing it requests the next page and redraws at once, so the wait icon takes
			// the button's place.
			if (search_result.requested_pages > search_result.got_pages)
			{
				wait_tr = Instantiate(waitIconPrefab, contentRtr);
				wait_tr.localPosition = new Vector3(contentRtr.rect.width * 0.5f, uiy, 0);
			}
			else
			{
				var btnmore = Instantiate(loadMoreBtnPrefab, contentRtr);
				btnmore.localPosition = new Vector3(contentRtr.rect.width * 0.5f, uiy, 0);
				btnmore.GetComponentInChildren<Button>().onClick.AddListener(delegate
				{
					search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);
					ShowResultPage();
				});
			}
		}

		void CancelWaitIcon()
		{
			if (wait_tr != null)
				Destroy(wait_tr.gameObject);
			wait_tr = null;
		}

		/// <summary>
		/// Relies on row i matching models[i], as ShowResultPage builds them; models that already
		/// have an icon are skipped without spending a frame.
		/// </summary>
		IEnumerator AddMissingIcons(WarehouseData.SearchResult search_result, List<Transform> list_comp_items)
		{
			for (int i = 0; i < list_comp_items.Count; i++)
			{
				var mdl = search_result.models[i];
				if (current_icons.ContainsKey(mdl))
					continue;

				/* Wait one frame from one icon to the next.  This smooths out
				 * the load of having to process the thumbnail data.
				 */
				yield return null;

				if (!this || !gameObject)   // check if the dialog vanished in the meantime
					yield break;

				var tr = list_comp_items[i];
				// If the thumbnail data has not arrived, this is stored as the model's ready
				// callback; it checks again that the row and the dialog still exist.
				System.Action install_thumbnail = delegate
				{
					if (!tr || !this || !gameObject)
						return;

					// LoadImage resizes the 1x1 texture to the decoded image's size.
					var icon = new Texture2D(1, 1);
					icon.LoadImage(mdl.thumbnail_data);

					current_icons[mdl] = icon;
					ApplyIcon(tr, icon);
				};

				if (mdl.thumbnail_data != null)
					install_thumbnail();
				else
					mdl.thumbnail_ready_callback = install_thumbnail;
			}
		}

		void ApplyIcon(Transform compItem, Texture2D icon)
		{
			if (compItem)
			{
				var ri = compItem.GetComponentInChildren<RawImage>();
				ri.texture = icon;
				ri.color = Color.white;
			}
		}


		IEnumerator PlaceWarehouseModel(BaroqueUI.Controller ctrl, Transform compItem, WarehouseData.WarehouseModel mdl)
		{
			// The tool starts one frame after the pointer press.
			yield return null;

			ToolBase.CancelFollowTool();
			PopupDialogTool.StopAllTrackers();

			T_PlaceWarehouseModel tool = GetComponentInChildren<T_PlaceWarehouseModel>();
			tool.mdl = mdl;

			// The row's mask stays on while the tool runs, and reenable turns it off.
			var mask = compItem.Find("Mask").gameObject;
			mask.SetActive(true);
			tool.reenable = delegate { if (mask) mask.SetActive(false); };    // may need to reset the mask if the panel is open again

			ToolBase.StartUsingTool(tool, ctrl, false);
		}
	}
}
