/*
 * Inspects a running MusicBee process through reflection and Windows Forms. ReflectionExplorer
 * finds the main form, walks its control and menu hierarchies, lists assemblies, types and
 * members, reads field values, looks up event handlers and invokes methods by name. The class
 * keeps two pieces of shared state. FindMainForm caches the main form and records that form's
 * assembly. FindMethods depends on that recorded assembly and calls FindMainForm first if it is
 * still unset. The small info classes wrap a reflected object and expose its properties for
 * display.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.Introspection
{
  /// <summary>
  /// Core reflection engine for exploring MusicBee's type system and UI.
  /// </summary>
  public class ReflectionExplorer
  {
    /// <summary>
    /// Every lookup sees public, non-public, instance and static members together. FlattenHierarchy
    /// is absent, so static members inherited from base types are not returned.
    /// </summary>
    private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | 
                                            BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Cached by FindMainForm and reused until that form is disposed.
    /// </summary>
    private Form? _mainForm;
    /// <summary>
    /// Set only as a side effect of FindMainForm finding a form. It is the assembly that
    /// FindMethods searches.
    /// </summary>
    private Assembly? _musicBeeAssembly;

    /// <summary>
    /// Gets all loaded assemblies in the current AppDomain.
    /// </summary>
    public IEnumerable<LoadedAssemblyInfo> GetLoadedAssemblies()
    {
      // Sorted by simple name; the sequence is lazy, so the AppDomain is read when the caller
      // enumerates.
      return AppDomain.CurrentDomain.GetAssemblies()
        .OrderBy(a => a.GetName().Name)
        .Select(a => new LoadedAssemblyInfo(a));
    }

    /// <summary>
    /// Gets assemblies filtered by category (musicbee, plugins, system, ui).
    /// </summary>
    public IEnumerable<LoadedAssemblyInfo> GetAssembliesByCategory(string category)
    {
      var allAssemblies = GetLoadedAssemblies();

      // A null category makes the switch value null and falls to the default arm, so it returns
      // every assembly. Matching is case-insensitive through ToLower, and the categories can
      // overlap: a name like "MusicBee.Plugin" lands in both "musicbee" and "plugins".
      return category?.ToLower() switch
      {
        "musicbee" => allAssemblies.Where(a => 
          a.Name.IndexOf("MusicBee", StringComparison.OrdinalIgnoreCase) >= 0),
        
        "plugins" => allAssemblies.Where(a =>
          a.Name.StartsWith("mb_", StringComparison.OrdinalIgnoreCase) ||
          a.Name.IndexOf("Plugin", StringComparison.OrdinalIgnoreCase) >= 0),
        
        "system" => allAssemblies.Where(a =>
          a.Name.StartsWith("System", StringComparison.OrdinalIgnoreCase) ||
          a.Name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
          a.Name.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase)),
        
        "ui" => allAssemblies.Where(a =>
          a.Name.IndexOf("Forms", StringComparison.OrdinalIgnoreCase) >= 0 ||
          a.Name.IndexOf("Drawing", StringComparison.OrdinalIgnoreCase) >= 0 ||
          a.Name.IndexOf("Presentation", StringComparison.OrdinalIgnoreCase) >= 0),
        
        _ => allAssemblies
      };
    }

    /// <summary>
    /// Finds MusicBee's main form using multiple detection strategies.
    /// </summary>
    public Form? FindMainForm()
    {
      // A disposed cached form triggers a fresh search instead of being returned.
      if (_mainForm != null && !_mainForm.IsDisposed)
        return _mainForm;

      // Strategy 1: Look for form with MusicBee in type name or assembly
      _mainForm = Application.OpenForms.Cast<Form>().FirstOrDefault(f =>
        f.GetType().Name.Contains("MusicBee") ||
        f.GetType().Assembly.GetName().Name.Contains("MusicBee") ||
        f.Text.Contains("MusicBee"));

      // Strategy 2: Find form with most controls (typically the main form)
      if (_mainForm == null)
      {
        // Counts are recursive and include the form itself, so the form with the deepest or widest
        // hierarchy wins. A tie keeps the first form in OpenForms order.
        _mainForm = Application.OpenForms.Cast<Form>()
          .OrderByDescending(f => CountControls(f))
          .FirstOrDefault();
      }

      if (_mainForm != null)
      {
        // Records the assembly that FindMethods later scans for methods.
        _musicBeeAssembly = _mainForm.GetType().Assembly;
      }

      return _mainForm;
    }

    /// <summary>
    /// Gets all currently open forms.
    /// </summary>
    public IEnumerable<FormInfo> GetOpenForms()
    {
      return Application.OpenForms.Cast<Form>()
        .Select(f => new FormInfo(f));
    }

    /// <summary>
    /// Builds a tree representation of the main form's controls.
    /// </summary>
    public ControlNode? BuildControlTree()
    {
      var mainForm = FindMainForm();
      // Returns null when no form is open at all.
      if (mainForm == null) return null;

      return BuildControlNode(mainForm, 0);
    }

    /// <summary>
    /// Builds a tree from a specific control.
    /// </summary>
    public ControlNode BuildControlTree(Control root)
    {
      return BuildControlNode(root, 0);
    }

    /// <summary>
    /// Recurses depth-first, with each child one level deeper than its parent. Unnamed controls get
    /// a placeholder such as "[unnamed_Panel]".
    /// </summary>
    private ControlNode BuildControlNode(Control control, int depth)
    {
      var node = new ControlNode
      {
        Control = control,
        Type = control.GetType().FullName,
        Name = string.IsNullOrEmpty(control.Name) ? 
               $"[unnamed_{control.GetType().Name}]" : control.Name,
        Visible = control.Visible,
        Enabled = control.Enabled,
        Bounds = control.Bounds,
        Depth = depth,
        Children = new List<ControlNode>()
      };

      foreach (Control child in control.Controls)
      {
        node.Children.Add(BuildControlNode(child, depth + 1));
      }

      return node;
    }

    /// <summary>
    /// Gets all types in an assembly.
    /// </summary>
    public IEnumerable<TypeInfo> GetTypes(Assembly assembly)
    {
      try
      {
        // assembly.GetTypes() runs eagerly inside the try. A load failure is therefore caught
        // here, even though the sorting itself is deferred.
        return assembly.GetTypes()
          .OrderBy(t => t.Namespace)
          .ThenBy(t => t.Name)
          .Select(t => new TypeInfo(t));
      }
      catch (ReflectionTypeLoadException ex)
      {
        // Some assemblies may have types that can't be loaded
        return ex.Types.Where(t => t != null)
          .OrderBy(t => t.Namespace)
          .ThenBy(t => t.Name)
          .Select(t => new TypeInfo(t!));
      }
    }

    /// <summary>
    /// Gets all members (fields, properties, methods, events) of a type.
    /// </summary>
    public TypeMemberInfo GetTypeMembers(Type type)
    {
      // Each member list is sorted by name.
      return new TypeMemberInfo
      {
        Type = type,
        Fields = type.GetFields(AllMembers)
          .Select(f => new FieldMemberInfo(f)).OrderBy(f => f.Name).ToList(),
        Properties = type.GetProperties(AllMembers)
          .Select(p => new PropertyMemberInfo(p)).OrderBy(p => p.Name).ToList(),
        Methods = type.GetMethods(AllMembers)
          .Where(m => !m.IsSpecialName) // Exclude property getters/setters, event add/remove
          .Select(m => new MethodMemberInfo(m)).OrderBy(m => m.Name).ToList(),
        Events = type.GetEvents(AllMembers)
          .Select(e => new EventMemberInfo(e)).OrderBy(e => e.Name).ToList()
      };
    }

    /// <summary>
    /// Gets event handlers registered for a control.
    /// </summary>
    public IEnumerable<EventHandlerInfo> GetEventHandlers(Control control)
    {
      var type = control.GetType();

      // Get the Events property from Component (holds event handlers created via Events.AddHandler)
      var eventsField = typeof(System.ComponentModel.Component).GetField("events", 
        AllMembers);
      
      // The method is an iterator, so a missing field or list ends the sequence empty instead of
      // returning null.
      if (eventsField == null) yield break;

      var eventList = eventsField.GetValue(control) as System.ComponentModel.EventHandlerList;
      if (eventList == null) yield break;

      // Get all events on this control
      var eventsOnType = type.GetEvents(AllMembers);

      foreach (var evt in eventsOnType)
      {
        // Try to get the event key field. A base class's private static field is not returned
        // for a derived type, so the base types are walked.
        FieldInfo? eventKeyField = null;
        // Stops at the first matching field walking up from the runtime type, and gives up after
        // Object.
        for (var keyType = type; eventKeyField == null && keyType != null; keyType = keyType.BaseType)
        {
          // For an event named Click the names tried are EventClick, EVENT_CLICK and ClickEvent,
          // in that order.
          eventKeyField = keyType.GetField($"Event{evt.Name}", BindingFlags.NonPublic | BindingFlags.Static)
            // Try common naming pattern, then Mono's
            ?? keyType.GetField($"EVENT_{evt.Name.ToUpper()}", BindingFlags.NonPublic | BindingFlags.Static)
            ?? keyType.GetField($"{evt.Name}Event", BindingFlags.NonPublic | BindingFlags.Static);
        }

        if (eventKeyField != null)
        {
          // Key fields are static, so the target passed is null.
          var eventKey = eventKeyField.GetValue(null);
          if (eventKey != null)
          {
            // The EventHandlerList indexer looks the key up and yields a combined delegate, or
            // null when nothing is attached.
            var handler = eventList[eventKey];
            if (handler != null)
            {
              var invocationList = handler.GetInvocationList();
              // A multicast delegate with three subscribers produces three entries. TargetType and
              // Target are null for a static handler method.
              foreach (var del in invocationList)
              {
                yield return new EventHandlerInfo
                {
                  EventName = evt.Name,
                  HandlerMethod = del.Method,
                  TargetType = del.Target?.GetType(),
                  Target = del.Target
                };
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads a private field value via reflection.
    /// </summary>
    public object? ReadPrivateField(object obj, string fieldName)
    {
      if (obj == null) return null;
      
      // Fields are looked up on the runtime type only. A private field declared on a base class is
      // not found, and the method then returns null.
      var field = obj.GetType().GetField(fieldName, AllMembers);
      return field?.GetValue(obj);
    }

    /// <summary>
    /// Gets all private fields of an object.
    /// </summary>
    public IEnumerable<FieldValueInfo> GetPrivateFields(object obj)
    {
      if (obj == null) yield break;

      // Despite the method name, public fields are included too. IsPrivate on each result tells
      // them apart.
      var fields = obj.GetType().GetFields(AllMembers);
      
      foreach (var field in fields.OrderBy(f => f.Name))
      {
        object? value = null;
        bool hasError = false;
        string valueStr;
        
        // A failing read is captured into ValueString with HasError set, so one bad field does not
        // stop the enumeration. Value stays null in that case.
        try
        {
          value = field.GetValue(obj);
          valueStr = FormatValue(value);
        }
        catch (Exception ex)
        {
          valueStr = $"<error: {ex.Message}>";
          hasError = true;
        }

        yield return new FieldValueInfo
        {
          Name = field.Name,
          FieldType = field.FieldType,
          Value = value,
          ValueString = valueStr,
          IsPrivate = field.IsPrivate,
          IsStatic = field.IsStatic,
          HasError = hasError
        };
      }
    }

    /// <summary>
    /// Invokes a method with the provided arguments.
    /// </summary>
    public object? InvokeMethod(object obj, string methodName, params object?[] args)
    {
      if (obj == null) throw new ArgumentNullException(nameof(obj));
      
      // GetMethod by name alone throws AmbiguousMatchException when the type has overloads of that
      // name.
      var method = obj.GetType().GetMethod(methodName, AllMembers);
      if (method == null)
        throw new MissingMethodException(obj.GetType().Name, methodName);

      // Exceptions thrown by the target method arrive wrapped in TargetInvocationException.
      return method.Invoke(obj, args);
    }

    /// <summary>
    /// Searches for methods by name pattern across all MusicBee types.
    /// </summary>
    public IEnumerable<MethodSearchResult> FindMethods(string pattern)
    {
      // Lazily establishes the assembly. If no form is open, the result is empty.
      if (_musicBeeAssembly == null)
        FindMainForm();

      if (_musicBeeAssembly == null) yield break;

      // Both sides are lowercased, so "Dock" matches "UndockPanel". Unlike GetTypeMembers,
      // property accessors and other special-name methods are included here.
      var searchPattern = pattern.ToLower();

      foreach (var type in GetTypes(_musicBeeAssembly))
      {
        foreach (var method in type.Type.GetMethods(AllMembers))
        {
          if (method.Name.ToLower().Contains(searchPattern))
          {
            yield return new MethodSearchResult
            {
              Type = type.Type,
              Method = method,
              FullName = $"{type.Type.FullName}.{method.Name}"
            };
          }
        }
      }
    }

    /// <summary>
    /// Finds methods that might relate to panel/dialog handling.
    /// </summary>
    public IEnumerable<MethodSearchResult> FindPanelRelatedMethods()
    {
      // Results are concatenated per keyword. A method such as "ArrangePanel" matches two keywords
      // and is yielded twice.
      var keywords = new[] { "panel", "arrange", "layout", "dock", "dialog" };
      
      foreach (var keyword in keywords)
      {
        foreach (var result in FindMethods(keyword))
        {
          yield return result;
        }
      }
    }

    /// <summary>
    /// Gets menu items from a MenuStrip with paths.
    /// </summary>
    public IEnumerable<MenuItemInfo> GetMenuItems(MenuStrip menuStrip)
    {
      foreach (ToolStripItem item in menuStrip.Items)
      {
        // Top-level items start with an empty path, so their path is just their own text.
        foreach (var menuItem in GetMenuItemsRecursive(item, ""))
        {
          yield return menuItem;
        }
      }
    }

    private IEnumerable<MenuItemInfo> GetMenuItemsRecursive(ToolStripItem item, string path)
    {
      // Paths build up as the recursion descends, for example "File" then "File > Recent".
      var currentPath = string.IsNullOrEmpty(path) ? item.Text : $"{path} > {item.Text}";
      
      var info = new MenuItemInfo
      {
        Path = currentPath,
        Text = item.Text,
        Name = item.Name,
        Type = item.GetType().Name,
        Enabled = item.Enabled,
        Visible = item.Visible,
        ShortcutKeys = (item as ToolStripMenuItem)?.ShortcutKeys.ToString()
      };

      // Get click event handler if available
      var eventClickField = typeof(ToolStripItem).GetField("EventClick", 
        BindingFlags.NonPublic | BindingFlags.Static)
        ?? typeof(ToolStripItem).GetField("ClickEvent", BindingFlags.NonPublic | BindingFlags.Static);
      
      if (eventClickField != null)
      {
        // Get Events from Component
        var eventsField = typeof(System.ComponentModel.Component).GetField("events", 
          AllMembers);
        
        if (eventsField != null)
        {
          var events = eventsField.GetValue(item) as System.ComponentModel.EventHandlerList;
          var eventKey = eventClickField.GetValue(null);
          
          if (events != null && eventKey != null)
          {
            var handler = events[eventKey];
            if (handler != null)
            {
              // Only the first subscriber is recorded, even when several handlers are attached.
              var firstHandler = handler.GetInvocationList().FirstOrDefault();
              if (firstHandler != null)
              {
                info.ClickHandler = firstHandler.Method;
                info.HandlerTarget = firstHandler.Target?.GetType();
              }
            }
          }
        }
      }

      // Pre-order: the parent is yielded before its dropdown children, so the paths come out in
      // menu order.
      yield return info;

      // Process dropdown items recursively
      if (item is ToolStripDropDownItem dropDown)
      {
        foreach (ToolStripItem subItem in dropDown.DropDownItems)
        {
          foreach (var childInfo in GetMenuItemsRecursive(subItem, currentPath))
          {
            yield return childInfo;
          }
        }
      }
    }

    private int CountControls(Control control)
    {
      // Starts at 1 to include the control itself. A form with two children that each hold one
      // control gives 1 + 2 + 2 = 5.
      int count = 1;
      foreach (Control child in control.Controls)
      {
        count += CountControls(child);
      }
      return count;
    }

    private string FormatValue(object? value)
    {
      if (value == null) return "null";
      
      switch (value)
      {
        case string s:
          return $"\"{s}\"";
        case bool b:
          // Produces "true" or "false".
          return b.ToString().ToLower();
        // The string case comes first, so text is quoted and never treated as a collection.
        // Count() enumerates the whole sequence to size it.
        case IEnumerable<object> enumerable:
          return $"[{enumerable.Count()} items]";
        case System.Collections.ICollection collection:
          return $"[{collection.Count} items]";
        case Control control:
          return $"<{control.GetType().Name}: {control.Name}>";
        default:
          // Any other value falls back to its own ToString.
          return value.ToString()!;
      }
    }
  }

  /// <summary>
  /// Information about a loaded assembly.
  /// </summary>
  public class LoadedAssemblyInfo
  {
    public Assembly Assembly { get; }
    public string Name => Assembly.GetName().Name;
    public string FullName => Assembly.FullName;
    public string Version => Assembly.GetName().Version?.ToString();
    public string Location { get; }
    public bool IsDynamic => Assembly.IsDynamic;
    public int TypeCount { get; }

    public LoadedAssemblyInfo(Assembly assembly)
    {
      Assembly = assembly;
      // Location throws for a dynamic assembly, which is recorded as "<dynamic>".
      try { Location = assembly.Location; } 
      catch { Location = "<dynamic>"; }
      // -1 marks an assembly whose types could not be loaded.
      try { TypeCount = assembly.GetTypes().Length; } 
      catch { TypeCount = -1; }
    }

    public override string ToString() => $"{Name} v{Version} ({TypeCount} types)";
  }

  /// <summary>
  /// Information about a currently open form.
  /// </summary>
  public class FormInfo
  {
    public Form Form { get; }
    public string Name => Form.Name;
    public string Text => Form.Text;
    public string Type => Form.GetType().FullName;
    public bool Visible => Form.Visible;
    public int ControlCount { get; }

    public FormInfo(Form form)
    {
      Form = form;
      // Counted once at construction, so later changes to the form's controls are not reflected.
      ControlCount = CountControls(form);
    }

    private int CountControls(Control c)
    {
      int count = 1;
      foreach (Control child in c.Controls)
        count += CountControls(child);
      return count;
    }

    public override string ToString() => $"{Text} ({Type}) - {ControlCount} controls";
  }

  /// <summary>
  /// Node in the control tree.
  /// </summary>
  public class ControlNode
  {
    public Control? Control { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public bool Visible { get; set; }
    public bool Enabled { get; set; }
    public System.Drawing.Rectangle Bounds { get; set; }
    public int Depth { get; set; }
    public List<ControlNode>? Children { get; set; }

    public override string ToString()
    {
      // Two spaces per level. Depth 2, name "panel1", type "System.Windows.Forms.Panel" and
      // Visible false give "    panel1 (Panel) [HIDDEN]".
      var indent = new string(' ', Depth * 2);
      var visibility = Visible ? "" : " [HIDDEN]";
      // Type must have been set before this is called. The part after the last dot is shown as the
      // short type name.
      return $"{indent}{Name} ({Type!.Split('.').Last()}){visibility}";
    }
  }

  /// <summary>
  /// Information about a type.
  /// </summary>
  public class TypeInfo
  {
    public Type Type { get; }
    public string Name => Type.Name;
    public string FullName => Type.FullName;
    public string Namespace => Type.Namespace;
    public bool IsPublic => Type.IsPublic;
    public bool IsClass => Type.IsClass;
    public bool IsInterface => Type.IsInterface;
    public bool IsEnum => Type.IsEnum;

    public TypeInfo(Type type) => Type = type;

    public override string ToString() => FullName;
  }
}
