/*
 * File browser popup that lists directories and image files supplied over the network connection
 * and returns the chosen image path. RefreshView sends a list_files request when connected, or
 * otherwise schedules an empty result. The reply reaches the open dialog through CommandListFiles.
 * _CmdListFiles parses flag/path/name triples into entries, and DisplayOneColumn lays out the
 * extra buttons and entries from the top down. Clicking a directory refreshes with its path;
 * clicking an image calls accept_file_name and closes the dialog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using qcmd = VRSketch4.QCommand;

namespace VRSketch4.Dialog
{
	public class FileOpenDialog : MonoBehaviour
	{
		public Text titleText;
		public float marginTop, marginBottom;
		public float fileItemHeight;
		public float fileItemImageHeight;
		public float indentationWidth;
		public float extraSpacingHeight;
		public float buttonHeight;
		public RectTransform fileItemPrefab;
		public RectTransform fileItemImagePrefab;
		public RectTransform fileExtraBtnPrefab;
		public RectTransform directoriesRtr;
		public RectTransform filesRtr;
		public GameObject waitIcon;
		public GameObject enableMeInSketchup;
		public GameObject notConnectedToSketchup;
		public class ExtraButton
		{
			public string text;
			public UnityAction action;
		}
		private Action<string> accept_file_name;
		private ExtraButton[] extra_buttons;

		/// <summary>
		/// Ordinal, case-insensitive equality, used to disable the entry for the current directory.
		/// </summary>
		public static bool SamePath(string path1, string path2)
		{
			return 0 == String.Compare(path1, path2, StringComparison.OrdinalIgnoreCase);
		}

		public static void OpenFileOpenDialog(Controller ctrl, string title, Action<string> accept_file_name, FolderContext folder_context, Transform in_front_of = null, ExtraButton[] extra_buttons = null)
		{
			FileOpenDialog dlg = PopupDialogsContainer.OpenDialog<FileOpenDialog>(ctrl, 0f, in_front_of, false, false);
			dlg.titleText.text = title;
			dlg.extra_buttons = extra_buttons;
			dlg.RefreshView();
			dlg.accept_file_name = accept_file_name;
		}

		private List<Texture2D> icons_used = new List<Texture2D>();

		private void DestroyIcons()
		{
			foreach (Texture2D icon in icons_used)
				Destroy(icon);
			icons_used.Clear();
		}

		private void OnDestroy()
		{
			DestroyIcons();
		}

		/// <summary>
		/// Clears the file column, shows the wait icon and scrolls to the top until the listing
		/// arrives. path stays null on the first call and holds a directory path after a directory
		/// click. When not connected, _CmdListFiles runs later with no command, which shows the
		/// not-connected notice.
		/// </summary>
		private void RefreshView(string path = null)
		{
			PopulationDlg.DestroyContent(filesRtr);
			waitIcon.SetActive(true);
			filesRtr.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1;
			bool is_connected = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
			if (is_connected)
			{
				List<object> commands = new List<object>();
				commands.Add(new KListFiles(){path = path});
				SceneLoader.Get<NetworkConn>().ExecuteOperations(commands, true);
			}
			else
			{
				SceneLoader.OneShotEvent(() => _CmdListFiles());
			}
		}

		/// <summary>
		/// Entry point for the list_files reply; it does nothing when no FileOpenDialog is open.
		/// </summary>
		public static void CommandListFiles(qcmd cmd)
		{
			FileOpenDialog dlg = PopupDialogsContainer.GetDialog<FileOpenDialog>();
			if (dlg != null)
				dlg._CmdListFiles(cmd);
		}

		/// <summary>
		/// A null command means not connected. A command with an empty history means connected but
		/// without a listing, which shows the enableMeInSketchup notice. In both cases only the
		/// extra buttons are shown.
		/// </summary>
		private void _CmdListFiles(qcmd cmd = null)
		{
			DestroyIcons();
			waitIcon.SetActive(false);
			List<Entry> entries = new List<Entry>();
			notConnectedToSketchup.SetActive(cmd == null);
			if (cmd == null || cmd.history == null || cmd.history.Length == 0)
			{
				PopulationDlg.DestroyContent(directoriesRtr);
				PopulationDlg.DestroyContent(filesRtr);
				enableMeInSketchup.SetActive(cmd != null);
				DisplayOneColumn(directoriesRtr, entries, extra_buttons);
			}
			else
			{
				enableMeInSketchup.SetActive(false);

				string current_directory = "";

				//
				// fill the top directory column
				//
				// history[i*3+0] = flags: one '>' per indentation level, 's' = extra space before, 'c' = current
				// history[i*3+1] = the path
				// history[i*3+2] = the display name
				var history = cmd.history;
				// Reads whole triples only, so one or two leftover strings at the end are ignored.
				// Example: flags ">>s" give indent 2 with extra space before, and a 'c' makes this
				// path the current directory.
				for (int i=0; i<history.Length-2; i+=3)
				{
					int indent_level = 0;
					bool space_before = false;
					foreach (char flag in history[i])
					{
						switch (flag)
						{
							case '>':
								indent_level++;
								break;
							case 's':
								space_before = true;
								break;
							case 'c':
								current_directory = history[i+1];
								break;
						}
					}
					entries.Add(new Entry(history[i+1], history[i+2], false, indent_level, space_before));
				}

				DisplayOneColumn(directoriesRtr, entries, extra_buttons, current_directory);

				//
				// fill the bottom column
				//
				entries.Clear();
				var names = cmd.names;
				for (int k=0; k<names.Length-2; k+=3)
				{
					// In the file list, an entry is a directory if its flags contain 'd' and an
					// image otherwise.
					bool is_image = true;
					foreach (char flag in names[k])
						if (flag == 'd')
							is_image = false;
					entries.Add(new Entry(names[k+1], names[k+2], is_image));
				}
				DisplayOneColumn(filesRtr, entries);
			}
		}

		/// <summary>
		/// The height starts at both margins plus the extra buttons. y then steps down from
		/// -marginTop, and after each entry the height is set to marginBottom - y, so it covers
		/// everything placed. Example: margins 10 and 10, no buttons, one item of height 30; y goes
		/// from -10 to -40 and the height becomes 50.
		/// </summary>
		private void DisplayOneColumn(RectTransform rtr, List<Entry> entries, ExtraButton[] extra_btns = null, string current_directory = "")
		{
			PopulationDlg.DestroyContent(rtr);

			// resize the content provider for the scroll panel

			float y = marginTop + marginBottom;
			if (extra_btns != null)
				y += extra_btns.Length * buttonHeight;
			rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);

			y = -marginTop;

			if (extra_btns != null)
				foreach (var extra_btn in extra_btns)
				{
					y -= buttonHeight;
					RectTransform new_extra_btn = Instantiate(fileExtraBtnPrefab, rtr);
					new_extra_btn.localPosition = new Vector3(0, y, 0);
					new_extra_btn.GetComponentInChildren<Text>().text = extra_btn.text;
					new_extra_btn.GetComponentInChildren<Button>().onClick.AddListener(() =>
					{
						extra_btn.action();
						GetComponent<PopupDialog>().DoCloseDialog();
					});
				}

			int index = 0;
			while (true)
			{
				// entry is declared inside the loop, so each click handler captures its own entry.
				Entry entry;
				int count;
				lock (entries)
				{
					count = entries.Count;
				}
				if (count <= index)
					break;
				lock (entries)
				{
					entry = entries[index++];
				}

				y -= entry.is_image ? fileItemImageHeight : fileItemHeight;
				if (entry.space_before)
					y -= extraSpacingHeight;
				float marginHeight = marginBottom - y;

				rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, marginHeight);

				var btn = Instantiate(entry.is_image ? fileItemImagePrefab : fileItemPrefab, rtr);
				btn.localPosition = new Vector3(indentationWidth * entry.indent_level, y, 0);
				btn.GetComponentInChildren<Text>().text = entry.display_name;

				// The current directory is listed but cannot be clicked.
				if (SamePath(entry.path, current_directory))
					btn.GetComponent<ButtonWithTransition>().interactable = false;
				else
					btn.GetComponent<ButtonWithTransition>().onClick.AddListener(() => EntryClicked(entry));
			}
		}

		[Serializable]
		public class KListFiles
		{
			public string cmd = "list_files";
			public string path;
		}

		public class FolderContext
		{
			public static FolderContext NewPictureContext()
			{
				return new FolderContext();
			}
		}

		private class Entry
		{
			internal string path;
			internal string display_name;
			internal bool is_image;
			internal bool space_before;
			internal int indent_level;

			internal Entry(string path, string display_name, bool is_image, int indent_level = 0, bool space_before = false)
			{
				this.path = path;
				this.display_name = display_name;
				this.is_image = is_image;
				this.indent_level = indent_level;
				this.space_before = space_before;
			}
		}

		/// <summary>
		/// Images are accepted and close the dialog; directories reload the listing at their path.
		/// </summary>
		private void EntryClicked(Entry entry)
		{
			if (entry.is_image)
			{
				accept_file_name(entry.path);
				GetComponent<PopupDialog>().DoCloseDialog();
			}
			else
			{
				RefreshView(entry.path);
			}
		}
	}
}
