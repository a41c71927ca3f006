using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* The settings dialog: one page (PageDlg) shown at a time, chosen with the page buttons.  The last
     * page shown is shown again when the dialog is opened next.
     */
    public class SettingsDialog : MonoBehaviour
    {
        public Button[] pageButtons;        // one per page, in the order of the pages in the hierarchy

        static string last_page_name;
        PageDlg[] pages;
        PageDlg current_page;

        PageDlg[] Pages => pages ??= GetComponentsInChildren<PageDlg>(true);

        void Start()
        {
            for (int i = 0; i < pageButtons.Length && i < Pages.Length; i++)
            {
                var page = Pages[i];
                pageButtons[i].onClick.AddListener(() => ActivatePage(page));
            }
            if (current_page == null && Pages.Length > 0)
                ActivatePage(System.Array.Find(Pages, p => p.pageName == last_page_name) ?? Pages[0]);
        }

        public T ActivatePage<T>() where T : PageDlg
        {
            var page = GetComponentInChildren<T>(true);
            ActivatePage(page);
            return page;
        }

        void ActivatePage(PageDlg page)
        {
            current_page = page;
            last_page_name = page.pageName;
            for (int i = 0; i < Pages.Length; i++)
            {
                Pages[i].pageActive = Pages[i] == page;
                Pages[i].gameObject.SetActive(Pages[i].pageActive);
                if (i < pageButtons.Length)
                    pageButtons[i].interactable = !Pages[i].pageActive;
            }
            page.PreparePanel();
        }

        public static void RefreshCurrentPage()
        {
            var dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg != null && dlg.current_page != null)
                dlg.current_page.PreparePanel();
        }

        public static void RefreshPage<T>() where T : PageDlg
        {
            var dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg != null && dlg.current_page is T)
                dlg.current_page.PreparePanel();
        }
    }
}
