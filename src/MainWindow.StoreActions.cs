/*
 * Handles the store-list actions and sidebar navigation of the main window. Store records are
 * immutable: changes are made as `with` copies and swapped into the shared `stores` collection
 * through ReplaceStore, then SaveState is called with an action label and the store name. Open
 * merchant sessions are tracked in `merchantTabs` under a "platform:id" key. Editing, duplicate
 * merging and cloud deletion all rely on that same key format. The sidebar handlers set the
 * platform filter or show the copy, capture and sniffer pages. Those pages build their grid
 * columns once, in BuildProductPages, which also connects AppLog output to the page log lists.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
namespace Norvetra
{
    public partial class MainWindow
    {
        private void CtxEditStore_Click(object sender, RoutedEventArgs e) => EditStoreCore(contextMenuStore);

        private void CtxEditNote_Click(object sender, RoutedEventArgs e) => EditNoteCore(contextMenuStore);

        private void CtxDeleteStore_Click(object sender, RoutedEventArgs e) => DeleteStoreCore(contextMenuStore);

        /// <summary>
        /// Opens every ticked store in turn with quiet set, so each session opens without the
        /// prompts a single open would show. If one store throws, the error is logged and the loop
        /// moves on to the next.
        /// </summary>
        private async void OpenChosenStores_Click(object sender, RoutedEventArgs e)
        {
            List<Store> chosen = stores.Where(store => store.IsChosen).ToList();
            if (chosen.Count == 0)
            {
                MessageBox.Show("请先在门店列表最左侧勾选要打开的门店。", "美宝");
                return;
            }

            // The saved limit is clamped to 1..30, so a stored 0 becomes 1 and 50 becomes 30.
            // Going over the limit only asks for confirmation; the chosen list is not trimmed
            // here.
            int limit = Math.Clamp(UiPrefs.Load().MaxOpenStores, 1, 30);
            if (chosen.Count > limit &&
                MessageBox.Show($"将同时打开 {chosen.Count} 个商家后台会话（当前的店铺窗口上限是 {limit} 个，超出部分会自动休眠最久没用的），可能占用较多内存与网络。是否继续？",
                    "美宝", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }

            // 逐个打开并微留间隔。
            for (int index = 0; index < chosen.Count; index++)
            {
                // There is no pause before the first store, so five stores wait 4 × 1.4 s = 5.6 s
                // in total.
                if (index > 0)
                {
                    await Task.Delay(1400);
                }
                try
                {
                    AppLog.Write($"批量打开门店 {index + 1}/{chosen.Count}：{chosen[index].Platform} · {chosen[index].Name}");
                    OpenStoreCore(chosen[index], quiet: true);
                }
                catch (Exception ex)
                {
                    AppLog.Write("批量打开门店失败", ex);
                }
                // Refreshing after each store shows progress while the loop is awaiting the next
                // delay.
                UpdateStatusBar();
            }
            UpdateStatusBar();
        }

        private void ClearChosen_Click(object sender, RoutedEventArgs e)
        {
            int count = stores.Count(store => store.IsChosen);
            if (count == 0)
            {
                MessageBox.Show("当前没有勾选的门店。", "美宝");
                return;
            }
            // The loop runs by index, so each ticked record can be replaced by its unticked copy
            // in place; a foreach over the collection could not assign elements.
            for (int index = 0; index < stores.Count; index++)
            {
                if (stores[index].IsChosen)
                {
                    stores[index] = stores[index] with { IsChosen = false };
                }
            }
            // SaveState is called once for the whole batch, not once per store.
            SaveState("清除选择", $"{count} 家门店");
            UpdateStatusBar();
        }
        private void OpenStore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: Store store })
            {
                OpenStoreCore(store, quiet: false);
            }
        }

        private void OpenStore(Store store) => OpenStoreCore(store, quiet: false);

        /// <summary>
        /// Reuses an existing tab when the "platform:id" key is already open. Otherwise it builds a
        /// browser view, wraps it in a tab, registers the tab and selects it.
        /// </summary>
        private void OpenStoreCore(Store store, bool quiet)
        {
            // For example, platform "P" and id "123" give the key "P:123". EditStoreCore and
            // MergeDuplicateStores build the key the same way, so all three must stay in step.
            string key = $"{store.Platform}:{store.Id}";
            if (merchantTabs.TryGetValue(key, out TabItem? existingTab))
            {
                ShowMerchantTabs();
                MerchantTabs.SelectedItem = existingTab;
                return;
            }

            // The view reports authorization and status through this callback, which writes them
            // back by platform and id. Captured products go to MergeCapturedProducts.
            var view = new MerchantBrowserView(store, (authorized, storeStatus) =>
            {
                UpdateStoreState(store.Platform, store.Id, authorized, storeStatus);
            }, MergeCapturedProducts);
            view.Quiet = quiet;
            var merchantHeader = new TextBlock { Text = store.Name, VerticalAlignment = VerticalAlignment.Center };
            var merchantTab = CreateMerchantTab(key, merchantHeader, view);
            // This call is not awaited, so the tab is registered and shown while the session is
            // still being prepared.
            EnsureStoreSessionAsync(store, view, restoreIfNeeded: true, openPreview: false);
            // The tab is registered, noted as used and then passed to EnforceTabLimit. Because of
            // this order, the new key is already counted when the limit is applied.
            merchantTabs[key] = merchantTab;
            MerchantTabs.Items.Add(merchantTab);
            NoteMerchantTabUsed(key);
            EnforceTabLimit(key);
            ShowMerchantTabs();
            MerchantTabs.SelectedItem = merchantTab;
        }

        // 商户后台 WebView 回报的门店「授权状态 / 运营状态」写回本地门店表（按 平台+门店ID 匹配）。
        private void UpdateStoreState(string platform, string id, bool authorized, string storeStatus)
        {
            // Only the first store with the same platform and id is updated.
            Store? match = stores.FirstOrDefault(s => s.Platform == platform && s.Id == id);
            if (match is null)
            {
                return;
            }
            string authText = authorized ? "已授权" : "未授权";
            // A blank status from the view keeps the stored status, so a report without a status
            // can still change the authorization.
            string statusText = string.IsNullOrWhiteSpace(storeStatus) ? match.StoreStatus : storeStatus;
            // Identical repeated reports return here without saving. For example, an authorized
            // report with a blank status for a store already marked authorized ends at this check.
            if (match.Authorization == authText && match.StoreStatus == statusText)
            {
                return;
            }
            ReplaceStore(match, match with
            {
                Authorization = authText,
                StoreStatus = statusText,
                LastRefreshed = DateTime.Now
            });
            // This uses `match`, the record from before the change; its name is the same as in the
            // new copy.
            SaveState("更新店铺状态", $"{match.Name} · {statusText} · {authText}");
            // 已授权时顺带把最新状态同步到云端。
            if (authorized) UploadStoreSessionAsync(match, quiet: false);
        }

        /// <summary>
        /// Builds the tab header from an optional platform badge, the trimmed store name and a
        /// close button. It also records the tab's platform and name in `merchantTabLabels`.
        /// </summary>
        private TabItem CreateMerchantTab(string initialKey, TextBlock headerText, UserControl content)
        {
            Button closeButton = new Button
            {
                Content = "×",
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(4, 0, 4, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "关闭该门店会话"
            };
            // The name is trimmed with an ellipsis at 150 pixels, and the tooltip keeps the full
            // text.
            headerText.MaxWidth = 150;
            headerText.TextTrimming = TextTrimming.CharacterEllipsis;
            headerText.VerticalAlignment = VerticalAlignment.Center;
            headerText.FontSize = 12;
            headerText.ToolTip = headerText.Text;

            // 平台徽标：签头左侧标出这家门店属于哪个后台，不用展开就能分清饿了么 / 美团。
            string platformKey = initialKey.StartsWith("饿了么", StringComparison.Ordinal) ? "饿了么"
                : initialKey.StartsWith("美团", StringComparison.Ordinal) ? "美团" : "";
            // A key that starts with neither platform literal gets an empty platformKey and no
            // badge.
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            if (platformKey.Length > 0)
            {
                bool isEleme = platformKey == "饿了么";
                Border badge = new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(isEleme ? Color.FromRgb(0, 145, 255) : Color.FromRgb(255, 195, 0))
                };
                badge.Child = new TextBlock
                {
                    Text = isEleme ? "饿" : "美",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = isEleme ? Brushes.White : new SolidColorBrush(Color.FromRgb(90, 61, 0)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                header.Children.Add(badge);
            }
            header.Children.Add(headerText);
            header.Children.Add(closeButton);
            TabItem tab = new TabItem
            {
                Header = header,
                Content = content
            };
            // The stored label pairs the platform, which may be empty, with the header text as it
            // is now.
            merchantTabLabels[tab] = (platformKey, headerText.Text);
            // The close handler captures this tab and its content, so it always closes the tab it
            // was made for.
            closeButton.Click += (_, _) => CloseMerchantTab(tab, content);
            return tab;
        }

        private void EditNote_Click(object sender, RoutedEventArgs e)
        {
            EditNoteCore((sender as Button)?.DataContext as Store);
        }

        /// <summary>
        /// A null store, such as from a click with no data context, does nothing. The note changes
        /// only when the dialog returns true; Cancel or closing the window leaves it as it was.
        /// </summary>
        private void EditNoteCore(Store? store)
        {
            if (store is null) return;
            var editor = new TextEntryWindow(
                "备注：" + store.Name,
                store.Note,
                "备注内容",
                "保存");
            editor.Owner = this;
            if (editor.ShowDialog() == true)
            {
                ReplaceStore(store, store with { Note = editor.Value });
                SaveState("修改备注", store.Name);
            }
        }
        private void EditStore_Click(object sender, RoutedEventArgs e)
        {
            EditStoreCore((sender as Button)?.DataContext as Store);
        }

        private void EditStoreCore(Store? store)
        {
            if (store is null) return;
            StoreEditWindow editor = new StoreEditWindow(store);
            editor.Owner = this;
            if (editor.ShowDialog() != true)
            {
                return;
            }
            // 门店会话键 = 平台 + 门店ID：保存前先检查是否与其它门店撞车。
            Store? collision = stores.FirstOrDefault(other =>
                !ReferenceEquals(other, store) && other.Platform == editor.Platform && other.Id == editor.StoreId);
            if (collision is not null)
            {
                MessageBox.Show($"门店ID {editor.StoreId} 已被「{collision.Name}」使用，请确认无误后再保存。",
                    "美宝", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Both keys are taken before ReplaceStore, while `store` still holds the old platform
            // and id.
            string oldKey = $"{store.Platform}:{store.Id}";
            string newKey = $"{editor.Platform}:{editor.StoreId}";
            ReplaceStore(store, store with
            {
                Platform = editor.Platform,
                Name = editor.StoreName,
                Id = editor.StoreId,
                City = editor.City,
                Phone = editor.Phone,
                Group = editor.Group,
                Note = editor.Note
            });
            // ID或平台改了就关掉已开着的旧ID窗口。
            if (!string.Equals(oldKey, newKey, StringComparison.Ordinal) &&
                merchantTabs.TryGetValue(oldKey, out TabItem? oldTab))
            {
                // Only the tab under the old key is closed. Both the log line and the SaveState
                // label below use the name from before the edit.
                CloseMerchantTab(oldTab, oldTab.Content as UserControl);
                AppLog.Write("门店ID已修改，旧的「" + store.Name + "」窗口已关闭，重新打开即可用新ID加载商品");
            }
            SaveState("修改店铺", store.Name);
        }

        private void StoreChoice_Changed(object sender, RoutedEventArgs e)
        {
            // The check `store.IsChosen != isChosen` stops a save when the binding only echoes the
            // current value. An indeterminate (null) checkbox state is ignored.
            if (sender is CheckBox { DataContext: Store store } checkBox &&
                checkBox.IsChecked is bool isChosen &&
                store.IsChosen != isChosen)
            {
                ReplaceStore(store, store with { IsChosen = isChosen });
                SaveState(isChosen ? "选择店铺" : "取消选择店铺", store.Name);
            }
        }

        private void DeleteStore_Click(object sender, RoutedEventArgs e)
        {
            DeleteStoreCore((sender as Button)?.DataContext as Store);
        }

        /// <summary>
        /// After confirmation, the store is removed, the list is re-sorted and re-filtered, the
        /// change is saved, and a cloud deletion mark is recorded.
        /// </summary>
        private void DeleteStoreCore(Store? store)
        {
            if (store is null) return;
            if (MessageBox.Show(
                $"确定删除“{store.Name}”吗？\n删除后该店铺的本地资料将从列表移除。",
                "删除店铺",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            stores.Remove(store);
            SortStoresByRecent();
            Filter_Changed(null, new RoutedEventArgs());
            SaveState("删除店铺", store.Name);
            MarkStoreDeletedInCloud(store);
        }

        // 云端同步的删除事件要按门店登记，否则下一轮拉取会把“已经删掉”的门店又补回本地。
        private void MarkStoreDeletedInCloud(Store store)
        {
            // A UTC timestamp with a literal Z is written under the sync key before Forget and
            // Save run.
            string key = StoreSessionSync.KeyFor(store.Platform, store.Id);
            cloudMeta.Deleted[key] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            cloudMeta.Forget(key);
            cloudMeta.Save();
            // The sync timer is stopped and started again only when a token is present; without
            // one, the mark stays local until a later sync.
            if (!string.IsNullOrWhiteSpace(currentToken))
            {
                cloudSyncTimer.Stop();
                cloudSyncTimer.Start();
            }
        }
        /// <summary>
        /// This only stamps LastRefreshed locally. It does not check the store's session or status.
        /// </summary>
        private void RefreshStore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not Store store)
            {
                return;
            }
            Store refreshed = store with
            {
                LastRefreshed = DateTime.Now
            };
            ReplaceStore(store, refreshed);
            SaveState("刷新店铺", store.Name);
            MessageBox.Show(
                $"“{store.Name}”的本地记录时间已更新。\n会话与营业状态会在打开该门店商家后台时自动检测。",
                "美宝");
        }

        /// <summary>
        /// Sorts newest CreatedAt first. Ties are broken by Sequence, highest first, or by position
        /// + 1 when Sequence is 0 or less. For example, two undated stores with Sequence 0 at
        /// indexes 0 and 1 get tie keys 1 and 2, so the second moves ahead.
        /// </summary>
        private void SortStoresByRecent()
        {
            try
            {
                List<Store> ordered = stores
                    .Select((store, index) => new { store, index, created = ParseStoreCreatedAt(store.CreatedAt) })
                    .OrderByDescending(item => item.created)
                    .ThenByDescending(item => item.store.Sequence > 0 ? item.store.Sequence : item.index + 1)
                    .Select(item => item.store)
                    .ToList();
                for (int index = 0; index < ordered.Count; index++)
                {
                    // Positions before `index` are already settled, so the item is found at or
                    // after `index` and Move shifts it forward within the same collection.
                    int currentIndex = stores.IndexOf(ordered[index]);
                    if (currentIndex != index)
                    {
                        stores.Move(currentIndex, index);
                    }
                }
                NormalizeStoreSequence();
            }
            catch (Exception error)
            {
                // On an exception, the order may be only partly applied and the sequences may not
                // be renumbered.
                AppLog.WriteDebug("门店排序失败：" + error.Message);
            }
        }

        /// <summary>
        /// A blank or unparsable date gives DateTime.MinValue, which puts that store last in the
        /// newest-first sort. TryParse reads the text with the current culture.
        /// </summary>
        private static DateTime ParseStoreCreatedAt(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DateTime.MinValue;
            }
            return DateTime.TryParse(raw.Trim(), out DateTime value) ? value : DateTime.MinValue;
        }

        /// <summary>
        /// Each position's expected Sequence comes from SecureDataStore.SequenceAt(index, count).
        /// Only records whose value differs are replaced.
        /// </summary>
        private void NormalizeStoreSequence()
        {
            for (int index = 0; index < stores.Count; index++)
            {
                int wanted = SecureDataStore.SequenceAt(index, stores.Count);
                if (stores[index].Sequence != wanted)
                {
                    stores[index] = stores[index] with { Sequence = wanted };
                }
            }
        }

        /// <summary>
        /// If `original` is no longer found, IndexOf gives -1 and nothing changes. After a swap,
        /// the filtered view is refreshed.
        /// </summary>
        private void ReplaceStore(Store original, Store updated)
        {
            int index = stores.IndexOf(original);
            if (index < 0)
            {
                return;
            }
            stores[index] = updated;
            Filter_Changed(null, new RoutedEventArgs());
        }

        // ===================== 侧边栏：分组导航 =====================

        private void NavStoresHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The three store entries differ only in the filter value and page title. The filter
            // is set before Filter_Changed so the refreshed list uses it.
            SetGroupExpanded(NavStoresChildren, NavStoresArrow, true);
            selectedPlatformFilter = "全部平台";
            Filter_Changed(null, new RoutedEventArgs());
            ShowPage(StoresPage, "全部门店");
        }

        private void NavMeituanStores_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetGroupExpanded(NavStoresChildren, NavStoresArrow, true);
            selectedPlatformFilter = "美团";
            Filter_Changed(null, new RoutedEventArgs());
            ShowPage(StoresPage, "美团门店");
        }

        private void NavElemeStores_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetGroupExpanded(NavStoresChildren, NavStoresArrow, true);
            selectedPlatformFilter = "饿了么";
            Filter_Changed(null, new RoutedEventArgs());
            ShowPage(StoresPage, "饿了么门店");
        }

        private void NavCopyHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This toggles the group: it expands when it is currently hidden. Collapsing it also
            // clears the sidebar highlight.
            bool expanded = NavCopyChildren.Visibility != Visibility.Visible;
            SetGroupExpanded(NavCopyChildren, NavCopyArrow, expanded);
            if (!expanded)
            {
                SetNavSelection("");
            }
        }

        private void NavCopyMeituan_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenCopyPage("美团");

        private void NavCopyEleme_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenCopyPage("饿了么");

        private void ShowProducts_Click(object sender, RoutedEventArgs e) => ShowPage(ProductsPage, "商品管理");

        private void SetGroupExpanded(StackPanel children, TextBlock arrow, bool expanded)
        {
            children.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrow.Text = expanded ? "▾" : "▸";
        }

        /// <summary>
        /// Searches only the direct children of the copy group. A child counts when it is a Border
        /// whose child is a TextBlock, or a Panel holding a TextBlock, with exactly the given text.
        /// </summary>
        private bool SidebarHasNavText(string text)
        {
            foreach (object child in NavCopyChildren.Children)
            {
                if (child is Border item &&
                    (item.Child is TextBlock block && block.Text == text ||
                     item.Child is Panel panel && panel.Children.OfType<TextBlock>().Any(block => block.Text == text)))
                {
                    return true;
                }
            }
            return false;
        }

        private void SetNavSelection(string key)
        {
            // Each item's Tag is set to "active" or to an empty string.
            void Mark(Border item, bool on) => item.Tag = on ? "active" : "";
            Mark(NavGroupStores, key is "stores" or "meituan" or "eleme");
            Mark(NavMeituanStores, key == "meituan");
            Mark(NavElemeStores, key == "eleme");
            // The copy group is also highlighted for "products" and "capture", which have no item
            // of their own here.
            Mark(NavGroupCopy, key is "copymeituan" or "copyeleme" or "products" or "capture" or "stock");
            Mark(NavCopyMeituan, key == "copymeituan");
            Mark(NavCopyEleme, key == "copyeleme");
            Mark(NavStock, key == "stock");
            // Selecting an item only expands its group; it never collapses the other group.
            if (key is "stores" or "meituan" or "eleme") SetGroupExpanded(NavStoresChildren, NavStoresArrow, true);
            if (key is "copymeituan" or "copyeleme" or "products" or "capture" or "stock")
            {
                SetGroupExpanded(NavCopyChildren, NavCopyArrow, true);
            }
        }

        /// <summary>
        /// Only an exact match of the first literal returns the second literal. Every other input,
        /// including an empty or unknown one, returns the first literal.
        /// </summary>
        private static string OtherPlatform(string platform) => platform == "美团" ? "饿了么" : "美团";

        private void OpenCopyPage(string platform)
        {
            BuildProductPages();
            copyEntryPlatform = platform;
            string other = OtherPlatform(platform);
            // 切换两个单选时会触发 CopyMode_Changed → RefreshCopyStores，
            // 这里临时屏蔽，避免打开页面时重复刷新。
            copyRefreshing = true;
            // The finally block clears the flag even if setting the radio buttons throws, so later
            // mode changes still refresh.
            try
            {
                CopyModeSame.Content = $"{platform}复制到{platform}";
                CopyModeCross.Content = $"{platform}复制到{other}";
                CopyModeSame.IsChecked = true;
                CopyModeCross.IsChecked = false;
            }
            finally
            {
                copyRefreshing = false;
            }
            CopyPageTitle.Text = $"{platform}复制";
            CopyPageBadge.Background = PlatformBadgeBrush(platform);
            CopyPageBadgeText.Text = PlatformGlyph(platform);
            CopyPageBadgeText.Foreground = PlatformGlyphBrush(platform);
            CopyPageHint.Text = "全自动复制：美宝会在后台打开源门店与目标门店，先读取源门店的商品与店内分类，自动把分类补齐到目标门店，再逐个写入商品，全程无需人工介入。";
            // The refreshes from the radio-button changes were blocked above, so the copy stores
            // are refreshed once here.
            RefreshCopyStores();
            ShowPage(CopyPage, $"{platform}复制");
            ApiSniffer.IsRecording = true;
        }

        private void CopyMode_Changed(object sender, RoutedEventArgs e)
        {
            // The named elements can still be null if this handler fires while the window is
            // loading. Changes made while copyRefreshing is set are ignored.
            if (copyRefreshing || CopySourceBox == null || CopyTargetBox == null || CopyModeCross == null || CopyModeSame == null || CopyModeHint == null)
            {
                return;
            }
            RefreshCopyStores();
        }

        private void ShowCapture_Click(object sender, RoutedEventArgs e)
        {
            BuildProductPages();
            ShowPage(CapturePage, "商品采集");
            ApiSniffer.IsRecording = true;
            RefreshCaptureStores();
        }

        private void ShowCopyPage_Click(object sender, RoutedEventArgs e)
        {
            BuildProductPages();
            ShowPage(CopyPage, "店铺复制");
            ApiSniffer.IsRecording = true;
            RefreshCopyStores();
        }

        // 按「平台+门店ID」去重，保留后出现的版本但维持首次出现的位置。
        private static List<Store> MergeDuplicateStores(List<Store> source, out int duplicatesRemoved)
        {
            // For example, [A(k1), B(k2), C(k1)] gives [C, B]: C takes A's first slot, and
            // duplicatesRemoved is 3 − 2 = 1.
            List<Store> merged = new List<Store>(source.Count);
            Dictionary<string, int> indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Store store in source)
            {
                string key = $"{store.Platform}:{store.Id}";
                if (indexByKey.TryGetValue(key, out int existing))
                {
                    merged[existing] = store;
                }
                else
                {
                    indexByKey[key] = merged.Count;
                    merged.Add(store);
                }
            }
            duplicatesRemoved = source.Count - merged.Count;
            return merged;
        }

        private void ShowSniffer_Click(object sender, RoutedEventArgs e)
        {
            // The panel is created on the first visit and kept, so later visits show the same
            // instance.
            if (snifferPanel == null)
            {
                snifferPanel = new ApiSnifferPanel();
                SnifferHost.Children.Add(snifferPanel);
            }
            ShowPage(SnifferPage, "接口嗅探");
            ApiSniffer.IsRecording = true;
        }

        /// <summary>
        /// The flag is set before any work. A second call therefore returns even if the first one
        /// stopped partway, and the AppLog subscription at the end happens at most once.
        /// </summary>
        private void BuildProductPages()
        {
            if (productPagesBuilt)
            {
                return;
            }
            productPagesBuilt = true;
            // The name column takes the remaining width (star sizing); the others have fixed
            // widths. CopyGrid starts with a check column.
            AddTextColumn(CaptureGrid, "商品名称", "Name", new DataGridLength(1, DataGridLengthUnitType.Star));
            AddTextColumn(CaptureGrid, "规格", "Spec", 130);
            AddTextColumn(CaptureGrid, "分类", "TagName", 110);
            AddTextColumn(CaptureGrid, "平台类目", "CategoryName", 95);
            AddTextColumn(CaptureGrid, "售价", "Price", 90);
            AddTextColumn(CaptureGrid, "库存", "Stock", 70);
            AddTextColumn(CaptureGrid, "状态", "Status", 80);
            AddTextColumn(CaptureGrid, "平台商品ID", "PlatformId", 120);
            AddCheckColumn(CopyGrid);
            AddTextColumn(CopyGrid, "商品名称", "Name", new DataGridLength(1, DataGridLengthUnitType.Star), 170);
            AddTextColumn(CopyGrid, "规格", "Spec", 105);
            AddTextColumn(CopyGrid, "分类", "TagName", 95);
            AddTextColumn(CopyGrid, "售价", "Price", 80);
            AddTextColumn(CopyGrid, "库存", "Stock", 70);
            AddTextColumn(CopyGrid, "状态", "Status", 75);
            // The category list template is built in code: a CheckBox bound two-way to IsChecked
            // that updates on each click, followed by a TextBlock bound to Display.
            DataTemplate categoryTemplate = new DataTemplate();
            FrameworkElementFactory categoryPanel = new FrameworkElementFactory(typeof(StackPanel));
            categoryPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory categoryBox = new FrameworkElementFactory(typeof(CheckBox));
            categoryBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            categoryBox.SetValue(CheckBox.MarginProperty, new Thickness(0, 0, 6, 0));
            categoryBox.SetValue(CheckBox.VerticalAlignmentProperty, VerticalAlignment.Center);
            categoryPanel.AppendChild(categoryBox);
            FrameworkElementFactory categoryText = new FrameworkElementFactory(typeof(TextBlock));
            categoryText.SetBinding(TextBlock.TextProperty, new Binding("Display"));
            categoryText.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            categoryPanel.AppendChild(categoryText);
            categoryTemplate.VisualTree = categoryPanel;
            CopyCategoryList.ItemTemplate = categoryTemplate;
            AppLog.Written += OnAppLogWritten;
        }

        // 「商品采集 / 店铺复制」页面内的运行日志面板：把 AppLog 的写入同步到页面上。
        private void OnAppLogWritten(string line)
        {
            // InvokeAsync queues the append on the window's dispatcher. The handler returns
            // without waiting, and the lists are changed only on the UI thread.
            Dispatcher.InvokeAsync(() => AppendPageLog(line));
        }

        private void AppendPageLog(string line)
        {
            // Only visible lists receive lines, so a page misses lines while it is hidden. Each
            // list keeps at most 400 lines, dropping the oldest first.
            foreach (ListBox listBox in new[] { CaptureLogList, CopyLogList })
            {
                if (listBox is not null && listBox.IsVisible)
                {
                    listBox.Items.Add(line);
                    while (listBox.Items.Count > 400)
                    {
                        listBox.Items.RemoveAt(0);
                    }
                }
            }
            // 滚动定位节流到每 5 条日志才跑一次。
            if (++pageLogLinesSinceScroll < 5) return;
            // The counter counts calls, not lines added: calls one to four return early, and the
            // fifth resets it and scrolls each visible list to its last line.
            pageLogLinesSinceScroll = 0;
            foreach (ListBox listBox in new[] { CaptureLogList, CopyLogList })
            {
                if (listBox is not null && listBox.IsVisible && listBox.Items.Count > 0)
                {
                    // A failed scroll is logged as ignored, so it does not stop the other list.
                    try { listBox.ScrollIntoView(listBox.Items[^1]); }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
            }
        }
    }
}
