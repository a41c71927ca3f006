/*
 * Lets the user browse and open cloud models on three pages: demo models, the models of a linked
 * account, and a collaboration code panel. The model lists, device key and short id are held in
 * one static ModelList. It is loaded from a JSON file on the first Start and written back whenever
 * the key, the short id or a server-pushed list changes. A CloudSession built from the device key
 * reports back through UpdateModelList, StopSession and ShowConnectionError, and reports from a
 * session that is no longer current are ignored. While the account page shows no account, Update
 * keeps fetching a short registration code, and page, user name and hand-tracking choices persist
 * through MessageBox registry calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BaroqueUI;


namespace VRSketch4.Standalone
{
    public class CloudModelDlg : Dialog.PopulationDlg
    {
        /// <summary>
        /// JSON shape read by GenericThreadConnection.FromJson and written by JsonUtility, so field
        /// names must match the JSON keys.
        /// </summary>
        [Serializable]
        public class ModelList
        {
            public ModelDesc[] demo_models;
            public ModelDesc[] account_models;
            public string account_name;
            public string device_key;
            public string unique_short_id;
        }

        [Serializable]
        public class ModelDesc
        {
            public string name;
            public string hash;
        }

        [Serializable]
        public class RegisterAnswer
        {
            public bool success;
            public RegisterResult result;
        }

        [Serializable]
        public class RegisterResult
        {
            public string short_id;
        }

        /// <summary>
        /// Static so the lists survive closing and reopening the dialog; it stays null until the
        /// first Start.
        /// </summary>
        static ModelList model_list;
        /// <summary>
        /// The current session, replaced by StartWebSocket and cleared by StopSession; callbacks
        /// compare against it to drop reports from older sessions.
        /// </summary>
        public static CloudSession session { get; private set; }
        /// <summary>
        /// True while the expiry lies in the future; setting short_code_expiry to -1 makes Update
        /// fetch a new code on the next frame.
        /// </summary>
        bool ShortCodeFetched { get { return short_code_expiry > Time.time; } }
        /// <summary>
        /// Set once a model load is requested from this dialog; nothing here resets it.
        /// </summary>
        public static bool loading_model_started = false;

        public RectTransform contentRtr;
        public Transform modelDescPrefab;
        public Transform accountDescPrefab;
        public float marginTop;
        public float marginBottom;
        public float componentItemHeight;
        public float minScroll;
        public float accountDescPanelHeight;
        public UnityEngine.UI.Text statusBarText;
        public UnityEngine.UI.Button[] pageButtons;
        public UnityEngine.UI.Text shortCodePrefab;
        public UnityEngine.UI.Text sessionCodeText;
        public UnityEngine.UI.Text sessionBtnText;
        public RectTransform collabCodePanelRtr;
        public Toggle handTrackingEnableTeleport;
        public Text customUserNameText;

        /// <summary>
        /// 0 shows demo models, 1 shows account models, 2 shows the collaboration code panel.
        /// </summary>
        int current_page;
        /// <summary>
        /// Non-null while DoFetchShortCode runs, so Update does not start a second fetch.
        /// </summary>
        Coroutine www_coro;
        string short_code;
        float short_code_expiry;

        const string URL = "https://models.example/checkout/oculus/";

        static string unity_user_name = "";

        #region User settings


        /// <summary>
        /// Cached registry value; null until the first GetHandTrackingEnableTeleport.
        /// </summary>
        private static bool? _hand_tracking_enable_teleport;

        public static bool GetHandTrackingEnableTeleport()
        {
            if (!_hand_tracking_enable_teleport.HasValue)
            {
                string value = MessageBox.ReadRegistry("unity_hand_tracking_enable_teleport", "");
                // A missing or non-numeric value counts as 0; any nonzero integer, such as "1" or
                // "2", enables teleport.
                if (value == "" || !int.TryParse(value, out int int_value))
                    int_value = 0;
                _hand_tracking_enable_teleport = int_value != 0;
            }
            return _hand_tracking_enable_teleport.Value;
        }

        public void SetHandTrackingEnableTeleport(bool value)
        {
            _hand_tracking_enable_teleport = value;
            MessageBox.WriteRegistry("unity_hand_tracking_enable_teleport", value ? "1" : "0");
        }

        #endregion


        static string ModelListFilename
        {
            get { return Path.Combine(Application.persistentDataPath, "cloudmodels.json"); }
        }

        static void SaveModelList()
        {
            string contents = JsonUtility.ToJson(model_list);
            File.WriteAllText(ModelListFilename, contents);
        }

        void Start()
        {
            unity_user_name = MessageBox.ReadRegistry("unity_user_name", "");
            
            // Only the first dialog instance reads the file; later instances reuse the static
            // list.
            if (model_list == null)
            {
                model_list = new ModelList();
                try
                {
                    string contents = File.ReadAllText(ModelListFilename);
                    ModelList saved_list = GenericThreadConnection.FromJson<ModelList>(contents);
                    // CopyModelList copies only the lists and account name, so the device key and
                    // short id are copied here by hand.
                    model_list.device_key = saved_list.device_key;
                    if (!string.IsNullOrEmpty(saved_list.unique_short_id))
                        model_list.unique_short_id = saved_list.unique_short_id;
                    CopyModelList(saved_list);
                }
                catch (Exception)
                {
                    CopyModelList(new ModelList());
                }
            }
            if (string.IsNullOrEmpty(model_list.device_key))
            {
                // Builds a 32-letter key from A to Z: each random byte modulo 26 is added to 65,
                // so byte 200 gives 200 % 26 = 18 and 65 + 18 = 'S'.
                char[] cc = new char[32];
                byte[] rnd = new byte[cc.Length];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    rng.GetBytes(rnd);
                for (int i = 0; i < cc.Length; ++i)
                    cc[i] = (char)(65 + rnd[i] % 26);
                model_list.device_key = string.Join("", cc);
                SaveModelList();
            }

            // A missing or invalid stored page leaves current_page at 0, the demo page.
            int.TryParse(MessageBox.ReadRegistry("unity_cloud_model_dlg_page", ""), out current_page);
            RefreshDialog();
            StartWebSocket();

            handTrackingEnableTeleport.isOn = GetHandTrackingEnableTeleport();

            UpdateCustomUserName(GetCustomUserName());
        }

        static void CopyModelList(ModelList src)
        {
            // Null arrays become empty so that page drawing can read Length. An empty account name
            // becomes null, which the rest of the dialog treats as no account linked.
            model_list.demo_models = src.demo_models ?? Array.Empty<ModelDesc>();
            model_list.account_models = src.account_models ?? Array.Empty<ModelDesc>();
            model_list.account_name = src.account_name == "" ? null : src.account_name;
        }

        void StartWebSocket()
        {
            // session is cleared before Shutdown, so any report the old session makes while
            // shutting down no longer matches and is ignored.
            CloudSession old_session = session;
            session = null;
            old_session?.Shutdown();
            session = new CloudSession(model_list.device_key);
        }

        /// <summary>
        /// Static so session code can call it; it does nothing while the dialog is closed. With no
        /// session it shows the stored short id in grey rich text, or dashes if there is none.
        /// </summary>
        public static void RefreshSessionBtn()
        {
            CloudModelDlg dlg = Dialog.PopupDialogsContainer.GetDialog<CloudModelDlg>();
            if (dlg != null)
            {
                string sesson_code = "------";
                string btn_text = "connect";
                if (session != null)
                {
                    session.GetSessionState(out sesson_code);
                    // A null code from the session shows as " ..." while the button already offers
                    // "stop".
                    if (sesson_code == null)
                        sesson_code = " ...";
                    btn_text = "stop";
                }
                else
                {
                    string short_id = GetUniqueShortId();
                    if (!string.IsNullOrEmpty(short_id))
                        sesson_code = string.Format("<color=#605050>{0}</color>", short_id);
                }
                dlg.sessionCodeText.text = sesson_code;
                dlg.sessionBtnText.text = btn_text;
            }
        }

        public static void StopSession(CloudSession old_session)
        {
            // Only the current session can clear itself; a stale session's stop is ignored.
            if (session == old_session)
            {
                session = null;
                RefreshSessionBtn();
            }
        }

        /// <summary>
        /// Toggles: starts a session when there is none, otherwise asks the current one to shut
        /// down.
        /// </summary>
        public void SBtnClick()
        {
            if (session == null)
                StartWebSocket();
            else
                session.Shutdown();
        }

        public static string GetUniqueShortId()
        {
            return (model_list != null) ? model_list.unique_short_id : null;
        }

        public static void InitializeUniqueShortId(string unique_short_id)
        {
            // The file is written only when the id actually changes.
            if (model_list.unique_short_id != unique_short_id)
            {
                model_list.unique_short_id = unique_short_id;
                SaveModelList();
            }
        }

        public static void UpdateModelList(CloudSession session, ModelList new_model_list)
        {
            if (session == CloudModelDlg.session)
            {
                // The device key and short id are left untouched; the dialog is redrawn only if
                // open, but the file is always saved.
                CopyModelList(new_model_list);
                CloudModelDlg dlg = Dialog.PopupDialogsContainer.GetDialog<CloudModelDlg>();
                if (dlg != null)
                    dlg.RefreshDialog();
                SaveModelList();
            }
        }

        public static void ShowConnectionError()
        {
            CloudModelDlg dlg = Dialog.PopupDialogsContainer.GetDialog<CloudModelDlg>();
            if (dlg != null)
                dlg.statusBarText.text = "Connection error";
        }


        void RefreshStatusBar()
        {
            // The collaboration page's hint takes priority over the account name.
            if (current_page == 2)
                statusBarText.text = "Enter 9-digits code from SketchUp";
            else if (model_list.account_name == null)
                statusBarText.text = "";
            else
                statusBarText.text = string.Format("Connected to account '{0}'", model_list.account_name);
        }

        void RefreshDialogListOfModels(ModelDesc[] list, string account_name = null)
        {
            // Content height is the rows plus an optional account panel and both margins, but
            // never less than the viewport plus minScroll. For example, 3 rows of 40 with margins
            // of 10 give 140, and a 300 viewport with minScroll 20 gives 320.
            float content_height = list.Length * componentItemHeight;
            if (account_name != null)
            {
                content_height += accountDescPanelHeight;
            }
            float outer_height = ((RectTransform)contentRtr.parent).rect.height;
            contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(marginBottom + content_height + marginTop, outer_height + minScroll));

            // pos goes downward from the top margin and is lowered before each row is placed, so
            // the first row sits at -(marginTop + its height).
            float pos = -marginTop;
            if (account_name != null)
            {
                pos -= accountDescPanelHeight;
                var acc_desc_tr = Instantiate(accountDescPrefab, contentRtr);
                acc_desc_tr.localPosition = new Vector3(0, pos, 0);
                acc_desc_tr.GetComponentInChildren<UnityEngine.UI.Text>().text = account_name;

                var knob = acc_desc_tr.Find("Knob").GetComponent<Dialog.GraphicWithClick>();
                var knob_image = knob.GetComponentInChildren<UnityEngine.UI.Image>();
                knob.onPointerEnter = () => knob_image.color = knob.color.CustomizeAlpha(1f);
                knob.onPointerExit = () => knob_image.color = Color.white;
                // The knob opens the account menu, whose only entry logs out.
                knob.onPointerDown = () => StartCoroutine(ShowMenu());
            }
            for (int i = 0; i < list.Length; ++i)
            {
                ModelDesc model = list[i];
                pos -= componentItemHeight;
                Transform model_desc_tr = Instantiate(modelDescPrefab, contentRtr);
                model_desc_tr.localPosition = new Vector3(0, pos, 0);
                model_desc_tr.GetComponentInChildren<UnityEngine.UI.Text>().text = model.name;
                var model_btn = model_desc_tr.GetComponent<UnityEngine.UI.Button>();
                var colors = model_btn.colors;
                // Alternating rows get alpha 0.4 and 0.6 (0.5 and 0.7 when highlighted) for
                // striping.
                colors.normalColor = new Color(1, 1, 1, i % 2 == 0 ? 0.4f : 0.6f);
                colors.highlightedColor = new Color(1, 1, 1, i % 2 == 0 ? 0.5f : 0.7f);
                model_btn.colors = colors;
                // model is a fresh local on each pass, so every listener opens its own row's
                // model.
                model_btn.onClick.AddListener(() => ClickOpenCloudModel(model));

                long model_size;
                bool model_complete;
                // The "Cached" label shows for any cached model; for a partial download its text
                // becomes the size received so far.
                if (VRSketchCloud.CloudNetworking.TryGetCachedSize(model.hash, out model_size, out model_complete))
                {
                    UnityEngine.UI.Text cached_text = model_desc_tr.Find("Cached").GetComponent<UnityEngine.UI.Text>();

                    if (!model_complete)
                        cached_text.text = "got so far " + Dialog.T_PlaceWarehouseModel.GetModelSizeHint(model_size);

                    cached_text.gameObject.SetActive(true);
                }
            }
        }

        IEnumerator ShowMenu()
        {
            List<PopupMenuItem> items = new List<PopupMenuItem>();
            // Logging out is deferred through SceneLoader.OneShotEvent rather than run from inside
            // the menu callback.
            items.Add(new PopupMenuItem("log out", () => SceneLoader.OneShotEvent(DisconnectNowFromAccount),
                                            "Disconnect from this account."));
            return ShowMenuCoroutine(Dialog.PopupDialogCanvas.most_recent_ctrl, items);
        }

        void RefreshDialog()
        {
            collabCodePanelRtr.gameObject.SetActive(false);
            // Every child is destroyed except the collaboration panel, which is kept and only
            // hidden or shown.
            DestroyContent(contentRtr, child_tr => child_tr != collabCodePanelRtr);
            RefreshStatusBar();

            for (int i = 0; i < pageButtons.Length; i++)
            {
                UnityEngine.UI.Button btn = pageButtons[i];
                // The button of the current page is disabled and moved forward to z = -10; the
                // others sit at z = 0.
                btn.interactable = i != current_page;
                Vector3 pos = btn.transform.localPosition;
                pos.z = (i == current_page) ? -10 : 0;
                btn.transform.localPosition = pos;
            }

            switch (current_page)
            {
                case 0:
                    RefreshDialogListOfModels(model_list.demo_models);
                    break;

                case 1:
                    RefreshDialogListOfModels(model_list.account_models, model_list.account_name);
                    // The registration prompt appears only with no account and no account models.
                    // "****" in the prefab text is replaced by the code, and the text stays empty
                    // until a code is fetched.
                    if (model_list.account_name == null && model_list.account_models.Length == 0)
                    {
                        var short_code_tr = Instantiate(shortCodePrefab, contentRtr);
                        short_code_tr.text = (short_code != null) ? shortCodePrefab.text.Replace("****", short_code) : "";

                        var btn_tr = short_code_tr.GetComponentInChildren<UnityEngine.UI.Button>();
                        btn_tr.onClick.AddListener(RefreshClicked);
                    }
                    break;

                case 2:
                    // The collaboration page sizes the content to the panel instead of to a list.
                    contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, collabCodePanelRtr.rect.height);
                    collabCodePanelRtr.gameObject.SetActive(true);
                    break;
            }
        }

        void ClickOpenCloudModel(ModelDesc model)
        {
            // The model address is built from its hash and passed through
            // CloudServerSetting.Rebase, as is the server base given to LoadRemoteModel.
            string remote_model = CloudServerSetting.Rebase("https://models.example/m/" + model.hash);
            Debug.Log("ClickOpenCloudModel: " + remote_model);
            SceneLoader.OneShotEvent(() => SceneLoader.Get<NetworkConn>().LoadRemoteModel(remote_model,
                        CloudServerSetting.Rebase("https://models.example")));

            loading_model_started = true;
            GetComponent<Dialog.PopupDialog>().DoCloseDialog();  // must be done within the same frame
        }

        public static void ShowCloudModelCmd(Controller ctrl)
        {
            Dialog.PopupDialogsContainer.OpenDialog<CloudModelDlg>(ctrl);
        }

        public static void AutoShowCloudModel()
        {
            // Opening is skipped if the dialog is already shown. The automatic copy opens without
            // a controller and has its Close button hidden.
            if (Dialog.PopupDialogsContainer.GetDialog<CloudModelDlg>() != null)
                return;
            CloudModelDlg dlg = Dialog.PopupDialogsContainer.OpenDialog<CloudModelDlg>(null);
            foreach (var btn in dlg.GetComponentsInChildren<Button>())
                if (btn.gameObject.name == "Close")
                    btn.gameObject.SetActive(false);
        }

        public void SetCurrentPage(int page_num)
        {
            // The registry is written only when the page changes, but the dialog is always
            // redrawn.
            if (page_num != current_page)
                MessageBox.WriteRegistry("unity_cloud_model_dlg_page", page_num.ToString());
            current_page = page_num;
            RefreshDialog();
        }

        void Update()
        {
            // Polls for a registration code only on the account page with no account, once the
            // last code has expired and no fetch is running.
            if (current_page == 1 && model_list.account_name == null
                    && !ShortCodeFetched && www_coro == null)
            {
                www_coro = StartCoroutine(DoFetchShortCode());
            }
        }

        static string RandomURLTail()
        {
            // Appends a time-based query value so that each request address differs.
            return "?t=" + DateTime.Now.ToFileTime();
        }

        IEnumerator DoFetchShortCode()
        {
            statusBarText.text = "Fetching code...";

            string url = CloudServerSetting.Rebase("https://models.example/checkout/oculus/register/") + model_list.device_key + RandomURLTail();
            // The log line leaves out the device key.
            Debug.Log("https://models.example/checkout/oculus/register/<device key>");
            var www = new WWW(url);
            yield return www;
            string url_error = "";
            short_code = null;
            // The expiry is set to 300 seconds even on failure, so a failed fetch is retried after
            // that unless RefreshClicked resets it.
            short_code_expiry = Time.time + 300f;
            if (string.IsNullOrEmpty(www.error))
            {
                string text = www.text;
                RegisterAnswer answer = GenericThreadConnection.FromJson<RegisterAnswer>(text);
                if (!string.IsNullOrEmpty(answer.result?.short_id))
                    short_code = answer.result.short_id;
                else
                    url_error = "Failed to get code";
            }
            else
                url_error = www.error;
            www.Dispose();

            www_coro = null;
            // RefreshDialog rewrites the status bar, so the error text is set after it to stay
            // visible.
            RefreshDialog();
            statusBarText.text = url_error;
        }

        IEnumerator DoDisconnect()
        {
            statusBarText.text = "Disconnecting...";
            // The 20-second expiry holds off Update's code fetch while the request is pending; the
            // -1 set afterwards lets the fetch start on the next frame.
            short_code_expiry = Time.time + 20f;

            string url1 = CloudServerSetting.Rebase("https://models.example/checkout/oculus/unassociate/") + model_list.device_key + RandomURLTail();
            Debug.Log("https://models.example/checkout/oculus/unassociate/<device key>");
            var www1 = new WWW(url1);
            yield return www1;
            short_code_expiry = -1;
            string url_error = www1.error ?? "";
            www1.Dispose();

            statusBarText.text = url_error;
        }

        void DisconnectNowFromAccount()
        {
            // Only the demo models are kept, so the account page falls back to the registration
            // prompt before the server replies.
            CopyModelList(new ModelList { demo_models = model_list.demo_models });
            model_list.unique_short_id = null;
            RefreshDialog();
            StartCoroutine(DoDisconnect());
        }

        void RefreshClicked()
        {
            // Forces a new code fetch on the next Update. Clearing www_coro lets a new fetch start
            // even if an earlier one is still pending. A session is restarted if none is running.
            short_code_expiry = -1;
            www_coro = null;
            if (session == null)
                StartWebSocket();
        }

        #region User name

        public static string GetCustomUserName() => unity_user_name;
        public static void SetCustomUserName(string name)
        {
            // Null is stored as "", which the dialog displays as the unset placeholder.
            unity_user_name = name ?? "";
            MessageBox.WriteRegistry("unity_user_name", unity_user_name);

            VRSketchCloud.MultiPlayer.InvalidateUserName();/* flush the cached name */


            CloudModelDlg dlg = Dialog.PopupDialogsContainer.GetDialog<CloudModelDlg>();
            if (dlg != null)
                dlg.UpdateCustomUserName(unity_user_name);
        }

        void UpdateCustomUserName(string name)
        {
            if (name == "")
                name = "(unset, Quest ID shown)";
            
            customUserNameText.text = name;
        }

        public void SetNameClick()
        {

            // The target and controller are captured now because the keypad opens later, in a
            // deferred event.
            Transform in_front_of = customUserNameText.transform;

            Controller ctrl = Dialog.PopupDialogCanvas.most_recent_ctrl;

            SceneLoader.OneShotEvent(() =>
            {
                // The keypad starts from the current name and saves through SetCustomUserName,
                // which also updates the open dialog.
                Dialog.TextKeypad.OpenKeypad(ctrl, "Set your name",
                    GetCustomUserName(), SetCustomUserName, in_front_of);

                GetComponentInChildren<Dialog.PopupDialogCanvas>().HideCursor(ctrl);
            });
        }

        #endregion
    }
}
