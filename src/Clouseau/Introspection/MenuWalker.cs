/*
 * Walks a Windows Forms form's menu strips and the context menus attached anywhere in its control
 * tree, and flattens every item into MenuItemDetail records. Each record holds a " > "-joined
 * path, state flags, shortcut and the first Click handler, read through reflection over the
 * component's private event list. GetMenuItems is the shared entry point: searching, invoking by
 * path and statistics each rebuild the full list from it, so every call reflects the form's
 * current menus. GetMenuTree builds a separate nested view of the main menu only, and
 * InvokeMenuItem triggers an item with PerformClick, falling back to calling the handler directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NLog;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Introspects menu structures (MenuStrip, ContextMenus) and creates searchable collections
    /// of menu items with their hierarchy, metadata, and click handlers.
    /// </summary>
    public class MenuWalker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Public, non-public, static and instance are all included, because the click event key is
        /// a private static field and the handler list is a private instance field.
        /// </summary>
        private static readonly BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Get all menu items from a form, including MenuStrips and ContextMenus
        /// </summary>
        public List<MenuItemDetail> GetMenuItems(Form form)
        {
            // The list is created before the null check so a null form yields an empty list rather
            // than null, which SearchMenuItems, InvokeMenuItemByPath and GetMenuStatistics rely
            // on.
            List<MenuItemDetail> menuItems = new List<MenuItemDetail>();

            if (form == null)
                return menuItems;

            try
            {
                // Get MenuStrip items
                if (form.MainMenuStrip != null)
                {
                    // The main menu is collected first, so its items come before any other strip
                    // or context menu in the result, and a path lookup that matches several items
                    // picks the main-menu one.
                    menuItems.AddRange(GetMenuStripItems(form.MainMenuStrip, "MainMenu"));
                }

                // Find other MenuStrips in the form
                foreach (Control control in form.Controls)
                {
                    // Only direct children of the form are checked here, and the main strip is
                    // skipped so its items are not listed twice.
                    if (control is MenuStrip menuStrip && menuStrip != form.MainMenuStrip)
                    {
                        menuItems.AddRange(GetMenuStripItems(menuStrip, $"MenuStrip:{menuStrip.Name}"));
                    }
                }

                // Get ContextMenus
                List<ContextMenuInfo> contextMenus = GetContextMenus(form);
                // Context menu items are merged into the same list as the strip items, so callers
                // that count or search this list see both kinds.
                foreach (ContextMenuInfo ctxInfo in contextMenus)
                {
                    menuItems.AddRange(GetContextMenuItems(ctxInfo.ContextMenu, ctxInfo.AttachedTo));
                }
            }
            catch (Exception ex)
            {
                // An exception partway through keeps whatever was gathered before it, so the
                // caller gets a partial list instead of an error.
                Logger.Error(ex, "Error getting menu items from form");
            }

            return menuItems;
        }

        /// <summary>
        /// Get all menu items from a MenuStrip
        /// </summary>
        public List<MenuItemDetail> GetMenuStripItems(MenuStrip menuStrip, string source = null)
        {
            List<MenuItemDetail> items = new List<MenuItemDetail>();

            if (menuStrip == null)
                return items;

            foreach (ToolStripItem item in menuStrip.Items)
            {
                // Top-level items start with an empty parent path and depth 0; when no source
                // label is given, the strip's Name is used.
                CollectMenuItems(item, "", items, source ?? menuStrip.Name, 0);
            }

            return items;
        }

        /// <summary>
        /// Get all menu items from a ContextMenu
        /// </summary>
        public List<MenuItemDetail> GetContextMenuItems(ContextMenuStrip contextMenu, string attachedToControl = null)
        {
            List<MenuItemDetail> items = new List<MenuItemDetail>();

            if (contextMenu == null)
                return items;

            // The source label combines the menu name with the controls it is attached to; for a
            // menu named ctx shared by listView1 and an unnamed Panel it becomes
            // "ContextMenu:ctx@listView1, [Panel]".
            string source = $"ContextMenu:{contextMenu.Name}";
            if (!string.IsNullOrEmpty(attachedToControl))
            {
                source += $"@{attachedToControl}";
            }

            foreach (ToolStripItem item in contextMenu.Items)
            {
                CollectMenuItems(item, "", items, source, 0);
            }

            return items;
        }

        /// <summary>
        /// Recursively collect menu items from a ToolStripItem
        /// </summary>
        private void CollectMenuItems(ToolStripItem item, string parentPath, List<MenuItemDetail> items,
            string source, int depth)
        {
            if (item == null)
                return;

            // Ampersands marking mnemonic keys are stripped for the path, and Name stands in when
            // Text is null; a child "&Open" under parent "File" gets the path "File > Open".
            string currentPath = string.IsNullOrEmpty(parentPath)
                ? (item.Text?.Replace("&", "") ?? item.Name)
                : $"{parentPath} > {(item.Text?.Replace("&", "") ?? item.Name)}";

            // Text keeps its ampersands while Path does not, so searches match against both forms;
            // the live ToolStripItem is kept so the item can later be invoked.
            MenuItemDetail detail = new MenuItemDetail
            {
                Path = currentPath,
                Text = item.Text,
                Name = item.Name,
                ItemType = item.GetType().Name,
                Source = source,
                Depth = depth,
                Enabled = item.Enabled,
                Visible = item.Visible,
                Available = item.Available,
                ToolStripItem = item
            };

            // Extract menu item properties
            if (item is ToolStripMenuItem menuItem)
            {
                // Shortcut, check and dropdown details exist only on ToolStripMenuItem; other item
                // kinds keep the defaults (Keys.None, false, 0).
                detail.ShortcutKeys = menuItem.ShortcutKeys;
                detail.ShortcutKeyDisplayString = menuItem.ShortcutKeyDisplayString;
                detail.Checked = menuItem.Checked;
                detail.CheckOnClick = menuItem.CheckOnClick;
                detail.HasDropDownItems = menuItem.HasDropDownItems;
                detail.DropDownItemCount = menuItem.DropDownItems.Count;

                // Get click handler info via reflection
                Delegate clickHandler = GetClickHandler(menuItem);
                // With no Click subscriber, HasClickHandler stays false and all handler fields
                // stay null.
                if (clickHandler != null)
                {
                    detail.ClickHandler = clickHandler.Method;
                    detail.ClickHandlerMethodName = clickHandler.Method?.Name;
                    detail.ClickHandlerTargetType = clickHandler.Target?.GetType();
                    // A null Target means the handler is a static method, which is recorded as
                    // "[Static]"; GetMenuStatistics groups handlers by this name.
                    detail.ClickHandlerTargetTypeName = clickHandler.Target?.GetType()?.FullName ?? "[Static]";
                    detail.HasClickHandler = true;
                }
            }
            else if (item is ToolStripSeparator)
            {
                detail.IsSeparator = true;
            }

            // The parent is added before its children, so the list is in depth-first pre-order and
            // each item directly precedes its own submenu items.
            items.Add(detail);

            // Recursively process dropdown items
            if (item is ToolStripDropDownItem dropDownItem)
            {
                // Any ToolStripDropDownItem is descended into, not just menu items, and each child
                // gets this item's path as its prefix and depth plus one.
                foreach (ToolStripItem subItem in dropDownItem.DropDownItems)
                {
                    CollectMenuItems(subItem, currentPath, items, source, depth + 1);
                }
            }
        }

        /// <summary>
        /// Get click event handler from a ToolStripItem using reflection
        /// </summary>
        private Delegate GetClickHandler(ToolStripItem item)
        {
            try
            {
                // The Click event is stored in the EventClick static field (ClickEvent on Mono)
                FieldInfo eventClickField = typeof(ToolStripItem).GetField("EventClick", AllMembers)
                    ?? typeof(ToolStripItem).GetField("ClickEvent", AllMembers);
                // Each lookup below returns null instead of throwing when a field or value is
                // absent, so callers only need to test for null.
                if (eventClickField == null)
                    return null;

                // The private "events" field on Component holds the item's EventHandlerList, where
                // the Click subscribers are stored under a key object.
                FieldInfo eventsField = typeof(Component).GetField("events", AllMembers);
                if (eventsField == null)
                    return null;

                // The field may still be null if nothing was ever subscribed on the item, in which
                // case there is no handler to report.
                EventHandlerList eventHandlerList = eventsField.GetValue(item) as EventHandlerList;
                if (eventHandlerList == null)
                    return null;

                // The key field is static, so it is read with a null instance; its value is the
                // object used to index the handler list.
                object eventKey = eventClickField.GetValue(null);
                if (eventKey == null)
                    return null;

                // Indexing the list returns the combined multicast delegate for Click, or null
                // when nothing is subscribed.
                Delegate handler = eventHandlerList[eventKey];
                // Only the first subscriber is returned, so an item with several Click handlers
                // reports and falls back to just the earliest one added.
                return handler?.GetInvocationList().FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Failures are logged only at trace level, because a missing handler is an
                // ordinary result for this method.
                Logger.Trace($"Error getting click handler for {item.Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get all context menus attached to a form's controls
        /// </summary>
        public List<ContextMenuInfo> GetContextMenus(Control root)
        {
            List<ContextMenuInfo> contextMenus = new List<ContextMenuInfo>();

            if (root == null)
                return contextMenus;

            CollectContextMenus(root, contextMenus);

            return contextMenus;
        }

        /// <summary>
        /// Recursively collect context menus from controls
        /// </summary>
        private void CollectContextMenus(Control control, List<ContextMenuInfo> contextMenus)
        {
            // Check if control has a ContextMenuStrip
            if (control.ContextMenuStrip != null)
            {
                // Context menus are matched by reference, so one ContextMenuStrip shared by
                // several controls yields a single entry.
                ContextMenuInfo existing = contextMenus.FirstOrDefault(c => c.ContextMenu == control.ContextMenuStrip);
                if (existing == null)
                {
                    // Unnamed controls are labelled with their type name in brackets; ItemCount is
                    // computed once, when the menu is first seen.
                    contextMenus.Add(new ContextMenuInfo
                    {
                        ContextMenu = control.ContextMenuStrip,
                        ContextMenuName = control.ContextMenuStrip.Name,
                        AttachedTo = string.IsNullOrEmpty(control.Name) ? $"[{control.GetType().Name}]" : control.Name,
                        AttachedToControl = control,
                        ItemCount = CountMenuItems(control.ContextMenuStrip)
                    });
                }
                else
                {
                    // Multiple controls can share the same context menu
                    existing.AttachedTo += $", {(string.IsNullOrEmpty(control.Name) ? $"[{control.GetType().Name}]" : control.Name)}";
                }
            }

            // Recursively check child controls
            foreach (Control child in control.Controls)
            {
                // Recursion covers the whole control tree under the root, not just its direct
                // children, in the order of each Controls collection.
                CollectContextMenus(child, contextMenus);
            }
        }

        /// <summary>
        /// Count total menu items including nested submenus
        /// </summary>
        private int CountMenuItems(ContextMenuStrip menu)
        {
            int count = 0;
            // Every ToolStripItem counts, separators included, and nested dropdown items are added
            // through the recursive helper.
            foreach (ToolStripItem item in menu.Items)
            {
                count += CountMenuItemsRecursive(item);
            }
            return count;
        }

        private int CountMenuItemsRecursive(ToolStripItem item)
        {
            // A menu with two top-level items, one of which has three children, totals 2 + 3 = 5.
            int count = 1; // Count the item itself

            if (item is ToolStripDropDownItem dropDown)
            {
                foreach (ToolStripItem subItem in dropDown.DropDownItems)
                {
                    count += CountMenuItemsRecursive(subItem);
                }
            }

            return count;
        }

        /// <summary>
        /// Invoke a menu item by triggering its click event
        /// </summary>
        public bool InvokeMenuItem(ToolStripMenuItem item)
        {
            if (item == null)
                return false;

            try
            {
                // Use the public PerformClick method
                item.PerformClick();
                Logger.Info($"Invoked menu item via PerformClick: {item.Text}");
                return true;
            }
            catch (Exception ex)
            {
                // When PerformClick throws, the stack trace decides between giving up and the
                // direct-handler fallback.
                Logger.Debug($"PerformClick failed for {item.Text}: {ex.Message}");

                // A failure from inside the Click event means its handlers already ran, at least
                // in part, so they are not run a second time.
                if (new System.Diagnostics.StackTrace(ex).GetFrames()?.Any(f => f.GetMethod()?.Name == "OnClick") == true)
                    return false;

                // Fall back to invoking handler directly
                try
                {
                    // The fallback reuses the reflection lookup, so it finds only the first Click
                    // subscriber.
                    Delegate handler = GetClickHandler(item);
                    if (handler != null)
                    {
                        // The handler is called with the item as sender and empty event arguments;
                        // an exception it throws is wrapped by DynamicInvoke and caught below.
                        handler.DynamicInvoke(item, EventArgs.Empty);
                        Logger.Info($"Invoked menu item via handler: {item.Text}");
                        return true;
                    }
                }
                catch (Exception handlerEx)
                {
                    // A handler that throws is logged as an error and the method returns false
                    // without retrying.
                    Logger.Error(handlerEx, $"Error invoking menu item handler for {item.Text}");
                }

                // False means a handler threw, neither route succeeded, or no handler was found.
                return false;
            }
        }

        /// <summary>
        /// Invoke a menu item by its path (e.g., "File > Open")
        /// </summary>
        public bool InvokeMenuItemByPath(Form form, string path)
        {
            if (form == null || string.IsNullOrEmpty(path))
                return false;

            List<MenuItemDetail> allItems = GetMenuItems(form);
            // The match is exact apart from case and must use the " > " separator form built by
            // CollectMenuItems, such as "file > open"; separators and non-menu items are excluded.
            MenuItemDetail found = allItems.FirstOrDefault(i =>
                string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase) &&
                i.ToolStripItem is ToolStripMenuItem);

            // The pattern test also handles a null result, so a missing path falls through to the
            // warning.
            if (found?.ToolStripItem is ToolStripMenuItem menuItem)
            {
                return InvokeMenuItem(menuItem);
            }

            Logger.Warn($"Menu item not found: {path}");
            return false;
        }

        /// <summary>
        /// Search for menu items by text pattern (case-insensitive)
        /// </summary>
        public List<MenuItemDetail> SearchMenuItems(Form form, string searchPattern)
        {
            if (form == null || string.IsNullOrEmpty(searchPattern))
                return new List<MenuItemDetail>();

            List<MenuItemDetail> allItems = GetMenuItems(form);
            // Both sides are lowercased with the invariant culture so the substring test ignores
            // case.
            string lowerPattern = searchPattern.ToLowerInvariant();

            // An item matches if any of the four fields contains the pattern; since Path has
            // ampersands removed, "open" matches an item whose Text is "Op&en" through its path.
            return allItems.Where(item =>
                item.Text?.ToLowerInvariant().Contains(lowerPattern) == true ||
                item.Name?.ToLowerInvariant().Contains(lowerPattern) == true ||
                item.Path?.ToLowerInvariant().Contains(lowerPattern) == true ||
                item.ClickHandlerMethodName?.ToLowerInvariant().Contains(lowerPattern) == true
            ).ToList();
        }

        /// <summary>
        /// Build the main menu structure as a tree
        /// </summary>
        public List<MenuTreeNode> GetMenuTree(Form form)
        {
            List<MenuTreeNode> tree = new List<MenuTreeNode>();

            if (form?.MainMenuStrip != null)
            {
                // Only the main menu strip is used here, and top-level items that are not
                // ToolStripMenuItem are left out of the tree.
                foreach (ToolStripItem item in form.MainMenuStrip.Items)
                {
                    if (item is ToolStripMenuItem menuItem)
                    {
                        tree.Add(BuildMenuTreeNode(menuItem, 0));
                    }
                }
            }

            return tree;
        }

        private MenuTreeNode BuildMenuTreeNode(ToolStripMenuItem item, int depth)
        {
            // Unlike MenuItemDetail, this node records only whether a handler exists, not which
            // method it is.
            MenuTreeNode node = new MenuTreeNode
            {
                MenuItem = item,
                Text = item.Text?.Replace("&", "") ?? item.Name,
                Name = item.Name,
                Depth = depth,
                Enabled = item.Enabled,
                Visible = item.Visible,
                Checked = item.Checked,
                ShortcutKeys = item.ShortcutKeys,
                HasClickHandler = GetClickHandler(item) != null,
                Children = new List<MenuTreeNode>()
            };

            // Child menu items recurse and separators become "---" placeholder nodes; other item
            // kinds, such as text boxes in a dropdown, are left out.
            foreach (ToolStripItem subItem in item.DropDownItems)
            {
                if (subItem is ToolStripMenuItem subMenuItem)
                {
                    node.Children.Add(BuildMenuTreeNode(subMenuItem, depth + 1));
                }
                else if (subItem is ToolStripSeparator)
                {
                    node.Children.Add(new MenuTreeNode { IsSeparator = true, Text = "---", Depth = depth + 1 });
                }
            }

            return node;
        }

        /// <summary>
        /// Get comprehensive menu statistics
        /// </summary>
        public MenuStatistics GetMenuStatistics(Form form)
        {
            MenuStatistics stats = new MenuStatistics();

            // A null form gives an empty list here and no context menus below, so the statistics
            // are all zero.
            List<MenuItemDetail> allItems = GetMenuItems(form);

            stats.TotalMenuItems = allItems.Count;
            // Each count runs over the combined list, so context menu items are counted here as
            // well as in TotalContextMenuItems.
            stats.MenuItemsWithHandlers = allItems.Count(i => i.HasClickHandler);
            stats.MenuItemsWithShortcuts = allItems.Count(i => i.ShortcutKeys != Keys.None);
            stats.SeparatorCount = allItems.Count(i => i.IsSeparator);
            stats.DisabledItemCount = allItems.Count(i => !i.Enabled);
            stats.HiddenItemCount = allItems.Count(i => !i.Visible);
            stats.CheckedItemCount = allItems.Count(i => i.Checked);

            List<ContextMenuInfo> contextMenus = GetContextMenus(form);
            stats.ContextMenuCount = contextMenus.Count;
            // ItemCount was counted once per distinct menu, so a menu shared by several controls
            // adds its items to this total only once.
            stats.TotalContextMenuItems = contextMenus.Sum(c => c.ItemCount);

            // Group by handler target type
            stats.HandlersByTargetType = allItems
                .Where(i => i.HasClickHandler)
                .GroupBy(i => i.ClickHandlerTargetTypeName ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count());

            return stats;
        }
    }

    /// <summary>
    /// Detailed information about a menu item
    /// </summary>
    public class MenuItemDetail
    {
        /// <summary>
        /// Display text with ampersands removed, joined from the top level down with " &gt; ".
        /// </summary>
        public string Path { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        public string Source { get; set; } // Which menu strip it came from
        public int Depth { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool Available { get; set; }
        public Keys ShortcutKeys { get; set; }
        public string ShortcutKeyDisplayString { get; set; }
        public bool Checked { get; set; }
        public bool CheckOnClick { get; set; }
        public bool HasDropDownItems { get; set; }
        public int DropDownItemCount { get; set; }
        public bool IsSeparator { get; set; }
        public bool HasClickHandler { get; set; }
        /// <summary>
        /// The handler's method, set only for ToolStripMenuItem entries whose Click has at least
        /// one subscriber.
        /// </summary>
        public MethodInfo ClickHandler { get; set; }
        public string ClickHandlerMethodName { get; set; }
        public Type ClickHandlerTargetType { get; set; }
        public string ClickHandlerTargetTypeName { get; set; }
        /// <summary>
        /// The live item, used by InvokeMenuItemByPath to click it later.
        /// </summary>
        public ToolStripItem ToolStripItem { get; set; }

        /// <summary>
        /// Provide a string representation of this menu item
        /// </summary>
        public override string ToString()
        {
            // An item at "File > Open" with a shortcut and a handler named OnOpen renders as "File
            // > Open [shortcut] -> OnOpen()", and a plain item renders as just its path.
            string handlerInfo = HasClickHandler ? $" -> {ClickHandlerMethodName}()" : "";
            string shortcutInfo = ShortcutKeys != Keys.None ? $" [{ShortcutKeys}]" : "";
            return $"{Path}{shortcutInfo}{handlerInfo}";
        }

        /// <summary>
        /// Get detailed description with all metadata
        /// </summary>
        public string GetDetailedDescription()
        {
            // The first seven lines are always present; the shortcut, checked and handler lines
            // are appended only when they apply.
            string description = $"Path: {Path}\n" +
                $"Text: {Text}\n" +
                $"Name: {Name}\n" +
                $"Type: {ItemType}\n" +
                $"Source: {Source}\n" +
                $"Enabled: {Enabled}\n" +
                $"Visible: {Visible}\n";

            if (ShortcutKeys != Keys.None)
                description += $"Shortcut: {ShortcutKeys}\n";

            if (Checked)
                description += "Checked: Yes\n";

            if (HasClickHandler)
                description += $"Handler: {ClickHandlerTargetTypeName}.{ClickHandlerMethodName}()\n";

            return description;
        }
    }

    /// <summary>
    /// Information about a context menu and what it's attached to
    /// </summary>
    public class ContextMenuInfo
    {
        public ContextMenuStrip ContextMenu { get; set; }
        public string ContextMenuName { get; set; }
        /// <summary>
        /// Either a single control label or a comma-separated list when several controls share the
        /// menu.
        /// </summary>
        public string AttachedTo { get; set; }
        public Control AttachedToControl { get; set; }
        /// <summary>
        /// Counts all nested items including separators, taken when the menu was first found.
        /// </summary>
        public int ItemCount { get; set; }

        public override string ToString()
        {
            return $"{ContextMenuName} @ {AttachedTo} ({ItemCount} items)";
        }
    }

    /// <summary>
    /// Tree node representation of menu structure
    /// </summary>
    public class MenuTreeNode
    {
        public ToolStripMenuItem MenuItem { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public int Depth { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool Checked { get; set; }
        public Keys ShortcutKeys { get; set; }
        public bool HasClickHandler { get; set; }
        public bool IsSeparator { get; set; }
        public List<MenuTreeNode> Children { get; set; }

        public override string ToString()
        {
            // Two spaces per level, so a node at depth 2 is indented by four spaces.
            string indent = new string(' ', Depth * 2);
            return $"{indent}{Text}";
        }
    }

    /// <summary>
    /// Statistics about the menu structure
    /// </summary>
    public class MenuStatistics
    {
        /// <summary>
        /// Counts main menu, other strip and context menu items together.
        /// </summary>
        public int TotalMenuItems { get; set; }
        public int MenuItemsWithHandlers { get; set; }
        public int MenuItemsWithShortcuts { get; set; }
        public int SeparatorCount { get; set; }
        public int DisabledItemCount { get; set; }
        public int HiddenItemCount { get; set; }
        public int CheckedItemCount { get; set; }
        public int ContextMenuCount { get; set; }
        public int TotalContextMenuItems { get; set; }
        /// <summary>
        /// Keys are handler target type names or "[Static]"; the dictionary starts empty so
        /// GetSummary can check its Count without a null test.
        /// </summary>
        public Dictionary<string, int> HandlersByTargetType { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Get a summary string of the statistics
        /// </summary>
        public string GetSummary()
        {
            // Each statistic goes on its own line; the per-target section is added only when at
            // least one handler was found.
            string summary = $"Total Menu Items: {TotalMenuItems}\n" +
                $"With Handlers: {MenuItemsWithHandlers}\n" +
                $"With Shortcuts: {MenuItemsWithShortcuts}\n" +
                $"Separators: {SeparatorCount}\n" +
                $"Disabled: {DisabledItemCount}\n" +
                $"Hidden: {HiddenItemCount}\n" +
                $"Checked: {CheckedItemCount}\n" +
                $"Context Menus: {ContextMenuCount}\n" +
                $"Context Menu Items: {TotalContextMenuItems}\n";

            if (HandlersByTargetType.Count > 0)
            {
                summary += "\nHandlers by Target:\n";
                // Targets are listed from most handlers to fewest.
                foreach (KeyValuePair<string, int> kvp in HandlersByTargetType.OrderByDescending(x => x.Value))
                {
                    summary += $"  {kvp.Key}: {kvp.Value}\n";
                }
            }

            return summary;
        }
    }
}
