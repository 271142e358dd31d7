/*
 * Base node type for the tree. Its defaults describe a leaf that is already resolved, has no
 * children, has no permission support and uses the unknown icon; subclasses override what they
 * support. Permission operations are gated by the Support* methods, because the base mutators
 * throw NotSupportedException, so callers check the matching Support* method first. GetJson
 * serializes whatever GetJsonObject returns.
 */
using LORDALIX.LIAM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LiamTestTeams
{
  public class TreeNodeBase
  {
    /// <summary>
    /// Fallback icon index used by the base ImageIndex and by subclasses for types they do not map.
    /// </summary>
    public const int iconIndexUnknown = 8;

    public virtual bool AutoResolved()
    {
      return false;
    }

    public virtual string GetInfoText()
    {
      return "";
    }

    public virtual string GetUID()
    {
      return null;
    }

    /// <summary>
    /// Null means "no children could be produced"; overrides return an empty list for a leaf that
    /// resolved.
    /// </summary>
    public virtual async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      await Task.Delay(0);
      return null;
    }

    public virtual bool IsResolved()
    {
      return true;
    }

    public virtual int ImageIndex()
    {
      return (iconIndexUnknown);
    }

    /// <summary>
    /// Produces indented JSON with Json.NET; with the base GetJsonObject returning null, the output
    /// is the literal "null".
    /// </summary>
    public string GetJson()
    {
      JsonSerializerSettings Settings = new JsonSerializerSettings();
      Settings.Formatting = Formatting.Indented;

      object Obj = GetJsonObject();
      return JsonConvert.SerializeObject(Obj, Settings);
    }

    public virtual object GetJsonObject()
    {
      return null;
    }

    /// <summary>
    /// Parent node
    /// </summary>
    public TreeNodeBase Parent = null;

    public virtual bool SupportPermissionAdd()
    {
      return false;
    }

    public virtual bool SupportPermissionRemoveDirect()
    {
      return false;
    }

    public virtual bool SupportPermissionRemoveByValue()
    {
      return false;
    }

    /// <summary>
    /// Because the method is async, the exception is stored in the returned task and is raised when
    /// that task is awaited, not at the call.
    /// </summary>
    public virtual async Task<bool> AddPermission(eLiamAccessRoles Role, string Identity)
    {
      // Stub implementation
      await Task.Delay(0); throw new NotSupportedException($"Add permission not supported for '{this.GetType()}'");
    }

    public virtual async Task<bool> RemovePermissionByValue(eLiamAccessRoles Role, string Identity)
    {
      // Stub implementation
      await Task.Delay(0); throw new NotSupportedException($"Add permission not supported for '{this.GetType()}'");
    }

    public virtual async Task<bool> RemovePermissionDirect()
    {
      // Stub implementation
      await Task.Delay(0); throw new NotSupportedException($"Remove permission not supported for '{this.GetType()}'");
    }

    public virtual List<eLiamAccessRoles> ValidPermissionRoles()
    {
      return (null);
    }

    public virtual string getLastError()
    {
      return (null);
    }

    /// <summary>
    /// Overrides rebuild the node from GetUID; the base has no UID and returns null.
    /// </summary>
    public virtual async Task<TreeNodeBase> LoadFromUID()
    {
      await Task.Delay(0);
      return (null);
    }
  }
}
