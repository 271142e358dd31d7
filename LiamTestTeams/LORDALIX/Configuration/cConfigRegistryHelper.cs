/*
 * Fills a settings object's attributed fields and properties from several sources and writes user
 * changes back to the Windows registry. Reflection walks the object, recursing into members marked
 * as sub-items, and builds one dictionary of property descriptors keyed by each descriptor's full
 * name. Load applies application settings first, then central parameters, then the 32-bit HKLM
 * view, then HKCU, so each later source overwrites earlier ones. The exception is a non-default
 * policy from central parameters, which makes the registry pass skip that property. Save writes
 * only to HKCU and removes a user value whenever it equals the HKLM value, so the user hive holds
 * only differences. Per-property metadata lives in a member of the settings object that is marked
 * RegConfigMetaInformation, when it has one, so it persists between calls.
 */
using LORDALIX.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace LORDALIX.Configuration
{
    /// <summary>
    /// Holds no state beyond the two default-target fields. Load, Save and the two query methods
    /// rebuild the descriptor dictionary by reflection on every call, so they always see the
    /// object's current member values.
    /// </summary>
    public static class cConfigRegistryHelper
    {
        /// <summary>
        /// Default registry path for the parameterless Load and Save overloads; both do nothing
        /// while this or ConfigObject is null.
        /// </summary>
        public static string ConfigRegPath = null;
        /// <summary>
        /// Default settings object for the parameterless overloads; set it together with
        /// ConfigRegPath before calling them.
        /// </summary>
        public static object ConfigObject = null;
        /// <summary>
        /// Convenience overload for the default target. It passes no central parameters, so the
        /// only policies in effect are those an earlier call left in the object's metadata.
        /// </summary>
        public static void Load(bool UserMode = true, SettingsPropertyValueCollection AppSettingProperties = null)
        {
            if (ConfigRegPath == null || ConfigObject == null)
                return;

            Load(ConfigRegPath, ConfigObject, UserMode, AppSettingProperties, null);
        }

        /// <summary>
        /// Main loading routine, and the order of its steps sets precedence: app settings, central
        /// parameters, HKLM, then HKCU, each overwriting what came before. A null or empty RegPath
        /// skips the registry entirely. Any exception is logged and ends the load, and values
        /// already applied stay in place.
        /// </summary>
        public static void Load(string RegPath, object Config, bool UserMode = true, SettingsPropertyValueCollection AppSettingProperties = null, cConfigHelperParameterList CentralParameters = null)
        {
            var l_MethodInfo = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(l_MethodInfo);
            try
            {
                // Returning here still runs the finally block, so the end-of-method log entry is
                // always written.
                var properties = getProperties(Config);
                if ( properties == null || properties.Count == 0 )
                    return;
                
                // Must run before the sources below, because the central-parameter and registry
                // passes read and set FieldInfoEx.Policy on each descriptor. Existing metadata
                // items are kept, so a policy set on an earlier call survives.
                CreateFieldInfoEx(properties);

                if (AppSettingProperties != null)
                    LoadFromAppSettings(AppSettingProperties, properties);

                // Runs before the registry reads, so a policy assigned here makes LoadFromRegistry
                // skip that property in both hives.
                if (CentralParameters != null)
                    LoadFromCentralParameters(CentralParameters, properties);

                if ( !string.IsNullOrEmpty(RegPath) )
                {

                    // Machine values come from the 32-bit view whatever the bitness of the
                    // process, while user values use the default view; Save opens the same pair of
                    // views.
                    using (var RegKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        LoadFromRegistry(RegKeyMachine, RegPath, properties);
                    }
                    // User values are read last so they override machine values; with UserMode
                    // false, only HKLM applies.
                    if ( UserMode )
                    {
                        using (var RegKeyUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                        {
                            LoadFromRegistry(RegKeyUser, RegPath, properties);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, so callers get no signal that loading stopped part
                // way.
                cLogManager.LogException(ex);
            }
            finally
            {
                cLogManager.LogMethodEnd(l_MethodInfo);

            }

        }

        /// <summary>
        /// Adds an empty metadata item for every descriptor full name that has none yet. It does
        /// nothing when the object has no metadata member.
        /// </summary>
        static void CreateFieldInfoEx(cConfigHelperPropertyInfos FieldProperties)
        {
            if (FieldProperties?.FieldInfosEx == null)
                return;
            foreach ( var item in FieldProperties.Values)
            {
                if (FieldProperties.FieldInfosEx.ContainsKey(item.FullName) == false)
                    FieldProperties.FieldInfosEx[item.FullName] = new cConfigHelperFieldInfoExItem();
            }
        }

        /// <summary>
        /// Turns each member carrying RegConfigAttribute into a descriptor. The registry value name
        /// is the attribute's RegName when that is set, and the member name otherwise. A
        /// List&lt;T&gt; member is recorded with IsList set and T as its element type. Enums get
        /// TypeName "enum" so later switches can tell them apart from String, Int32 and Boolean.
        /// Members of any other type still get a descriptor, but every load and save switch falls
        /// through to default for them.
        /// </summary>
        static void processClassMembers(List<MemberInfo> props, cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            if ( props != null)
            { 
                foreach ( var entry in props )
                {
                    // The C# member name stays in Name; only the registry value name is replaced
                    // by the attribute's RegName.
                    string name = entry.Name;
                    var configProperty = Attribute.GetCustomAttribute(entry, typeof(RegConfigAttribute), false) as RegConfigAttribute;
                    if ( !string.IsNullOrEmpty(configProperty?.RegName))
                        name = configProperty.RegName;

                    // Members whose type GetPropertyType cannot resolve are skipped and get no
                    // descriptor.
                    var propType = cPropertyInfo.GetPropertyType(entry);
                    if (propType == null)
                        continue;

                    bool isList = false;

                    if (propType.IsGenericType)
                    {
                        // Only List<T> is unwrapped. Other generic types keep their own type name,
                        // which matches no case in the switches.
                        if (propType.GetGenericTypeDefinition() == typeof(List<>))
                        {
                            var genArgs = propType.GetGenericArguments();
                            if ( genArgs != null  && genArgs.Length == 1)
                            {
                                var subPropType = genArgs.FirstOrDefault();
                                isList = true;
                                propType = subPropType;
                            }
                        }
                    }

                    // Path is the logical path used for keys and app-setting names. RegPath is the
                    // subkey below the configured root, and it differs from Path when a sub-item
                    // attribute renames a level.
                    cPropertyInfo newEntry = new cPropertyInfo(result)
                    {
                        Name = entry.Name,
                        RegName = name,
                        Path = Path,
                        RegPath = RegPath,
                        IsList = isList,
                        TypeName = propType.Name,
                        data = Config,
                        fieldInfo = entry,
                        ReadOnly = configProperty?.ReadOnly ?? false,
                        Attribute = configProperty
                    };
                    // Checked after the unwrap, so a List<SomeEnum> becomes a list descriptor with
                    // TypeName "enum".
                    if (propType.IsEnum)
                        newEntry.TypeName = "enum";

                    // Keyed by full name, so a later member producing the same full name replaces
                    // the earlier descriptor.
                    if ( !string.IsNullOrWhiteSpace(newEntry.Name))
                        result[newEntry.FullName] = newEntry;
                }

            }
        }

        /// <summary>
        /// Descends into members marked RegConfigSubItemAttribute. Path grows by the member name,
        /// and RegPath grows by the attribute's RegName or else the member name, each joined with a
        /// backslash except at the top. Example: a top-level member Net renamed to Network gives
        /// Path "Net" and RegPath "Network", and a member Proxy inside it gives "Net\Proxy" and
        /// "Network\Proxy". The member's current value is then walked with the extended paths.
        /// </summary>
        static void processSubClasses(List<MemberInfo> props, cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            if (props != null)
            {
                foreach (var entry in props)
                {
                    string name = entry.Name;
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    var newPath = Path;
                    if (newPath != "")
                        newPath += "\\";
                    newPath += name;

                    var newRegName = entry.Name;
                    var configProperty = Attribute.GetCustomAttribute(entry, typeof(RegConfigSubItemAttribute), false) as RegConfigSubItemAttribute;
                    if (!string.IsNullOrEmpty(configProperty?.RegName))
                        newRegName = configProperty.RegName;

                    var newRegPath = RegPath;
                    if (newRegPath != "")
                        newRegPath += "\\";
                    newRegPath += newRegName;

                    object newConfig = null;

                    // Only fields and properties can supply an object to descend into; any other
                    // member kind is skipped.
                    if (entry is FieldInfo fieldInfo)
                        newConfig = fieldInfo.GetValue(Config);
                    else if (entry is PropertyInfo propertyInfo)
                        newConfig = propertyInfo.GetValue(Config);
                    else
                        continue;

                    // Passes the same result along, so nested descriptors share one dictionary,
                    // and one metadata store, with the root.
                    getProperties(result, newPath, newRegPath, newConfig);
                }
            }
        }

        /// <summary>
        /// Collects one object's members in a fixed order: leaf fields, leaf properties, sub-item
        /// fields, then sub-item properties. An exception is logged and stops the rest of this
        /// object's walk, but descriptors already added stay in the result.
        /// </summary>
        private static void getProperties(cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            try
            {
                var list = Config.GetType().GetRuntimeFields().Where((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigAttribute))).ToList<MemberInfo>();
                if (list != null)
                    processClassMembers(list, result, Path, RegPath, Config);

                list = Config.GetType().GetRuntimeProperties().Where((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigAttribute))).ToList<MemberInfo>();
                if (list != null)
                    processClassMembers(list, result, Path, RegPath, Config);

                // Sub-items come after the object's own members, so a parent's descriptors are
                // added before those of its children.
                list = Config.GetType().GetRuntimeFields().Where((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigSubItemAttribute))).ToList<MemberInfo>();
                if (list != null)
                    processSubClasses(list, result, Path, RegPath, Config);

                list = Config.GetType().GetRuntimeProperties().Where((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigSubItemAttribute))).ToList<MemberInfo>();
                if (list != null)
                    processSubClasses(list, result, Path, RegPath, Config);
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }

        }

        /// <summary>
        /// Finds the root object's metadata holder: the first field marked
        /// RegConfigMetaInformation, or failing that the first such property. If that member holds
        /// no cConfigHelperFieldInfoEx, a new one is created and stored into it, so later calls get
        /// the same instance. Returns null when no such member exists or reflection throws.
        /// </summary>
        private static cConfigHelperFieldInfoEx getFieldInfoEx(object Config) {

            try
            {
                var FieldInfo = Config.GetType().GetRuntimeFields().Where((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigMetaInformation)))?.FirstOrDefault();
                if ( FieldInfo != null)
                {
                    var FieldInfoEx = FieldInfo.GetValue(Config);
                    if (FieldInfoEx is cConfigHelperFieldInfoEx LastInfo)
                        return LastInfo;

                    // Storing the new instance back into the object is what lets Policy and
                    // IsSetByUser outlive this call.
                    LastInfo = new cConfigHelperFieldInfoEx();
                    FieldInfo.SetValue(Config, LastInfo);

                    return LastInfo;
                }

                // Properties are checked only when no field carries the marker.
                var PropertyInfo = Config.GetType().GetRuntimeProperties().Where((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigMetaInformation)))?.FirstOrDefault();
                if (PropertyInfo != null)
                {
                    var PropertyInfoEx = PropertyInfo.GetValue(Config);
                    if (PropertyInfoEx is cConfigHelperFieldInfoEx LastInfo)
                        return LastInfo;

                    LastInfo = new cConfigHelperFieldInfoEx();
                    PropertyInfo.SetValue(Config, LastInfo);

                    return LastInfo;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Entry point of the walk. It attaches the root's metadata store to a fresh dictionary and
        /// starts with empty Path and RegPath, so top-level members get no path prefix.
        /// </summary>
        private static cConfigHelperPropertyInfos getProperties(object Config)
        {
            var result = new cConfigHelperPropertyInfos();
            result.FieldInfosEx = getFieldInfoEx(Config);

            getProperties(result, "","",Config);

            return result;
        }

        /// <summary>
        /// Opens the subkey with write access, creating it if needed. Returns null when BaseKey is
        /// null or creation throws, for example for lack of rights under HKLM, and callers treat
        /// null as "skip".
        /// </summary>
        private static RegistryKey createRegKey(RegistryKey BaseKey, string RegPath)
        {
            try
            {
                if (BaseKey != null)
                    return BaseKey.CreateSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Writes the object's writable properties to HKCU under RegPath. When Property is given,
        /// only that full name is written (case-insensitively), or, if it ends in "\*", every full
        /// name that starts with the text before the asterisk. All exceptions are swallowed without
        /// logging, so a failure part way leaves earlier values written and the rest unsaved.
        /// </summary>
        public static void Save(string RegPath, object Config, string Property = null)
        {
            try
            {

                var properties = getProperties(Config);
                if (properties == null || properties.Count == 0)
                    return;

                // HKLM keys are opened only so that machine values can be compared. Nothing is
                // written to them here, although createRegKey may create empty subkeys there when
                // it has the rights.
                using (var RegKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var RegKeyMachineConfig = createRegKey(RegKeyMachine, RegPath))
                using (var RegKeyUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var RegKeyUserConfig = createRegKey(RegKeyUser, RegPath))
                {

                    // Without a user key there is nowhere to write, so the whole save is skipped.
                    if (RegKeyUserConfig != null)
                    {
                        foreach (var prop in properties.Values)
                        {
                            // ReadOnly comes from the attribute. Such members are loaded but never
                            // saved.
                            if (prop.ReadOnly)
                                continue;

                            // Each property gets its own subkey below the root, matching the one
                            // LoadFromRegistry opens. The machine entry may be null; the SaveToReg
                            // helpers then skip the comparison and always write the user value.
                            using (var RegKeyMachineEntry = createRegKey(RegKeyMachineConfig, prop.RegPath))
                            using (var RegKeyUserEntry = createRegKey(RegKeyUserConfig, prop.RegPath))
                            {
                                if (RegKeyUserEntry == null)
                                    continue;

                                if (Property != null)
                                {
                                    // Example: Property "Network\*" keeps the prefix "Network\",
                                    // which matches a full name such as Network\Proxy but not
                                    // NetworkTimeout.
                                    bool SaveIt = (Property.ToLowerInvariant() == prop.FullName.ToLowerInvariant());
                                    if (!SaveIt && Property.EndsWith("\\*"))
                                        SaveIt = prop.FullName.ToLowerInvariant().StartsWith(Property.Substring(0, Property.Length - 1).ToLowerInvariant());

                                    if (!SaveIt)
                                        continue;
                                }

                                var value = prop.GetValue();
                                // Lists are stored as REG_MULTI_SZ text: ints in their ToString
                                // form, booleans as "1" or "0", and enums by member name, which
                                // the list readers parse back.
                                if (prop.IsList)
                                {
                                    switch ( prop.TypeName)
                                    {
                                        case "String":
                                            {
                                                // A null list, or a value of another list type,
                                                // writes nothing and leaves any existing user value
                                                // in place.
                                                var lStringList = value as List<string>;
                                                if (lStringList != null)
                                                {
                                                    SaveToRegStringList(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, lStringList.ToArray());
                                                }
                                                
                                                break;
                                            }
                                        case "Int32":
                                            {
                                                var lIntList = value as List<int>;
                                                if ( lIntList != null)
                                                {
                                                    var strList = lIntList.Select((int i) => i.ToString())?.ToArray();
                                                    SaveToRegStringList(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, strList);
                                                }
                                                break;
                                            }
                                        case "Boolean":
                                            {
                                                var lList = value as List<bool>;
                                                if (lList != null)
                                                {
                                                    var strList = lList.Select((bool i) => i ? "1" : "0")?.ToArray();
                                                    SaveToRegStringList(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, strList);
                                                }
                                                break;
                                            }
                                        case "enum":
                                            {
                                                try
                                                {
                                                    // Enum lists are read through the non-generic
                                                    // IEnumerable because the element type is known only
                                                    // at run time.
                                                    var lList = value as System.Collections.IEnumerable;
                                                    if (lList != null)
                                                    {
                                                        var strList = new List<string>();
                                                        foreach (var item in lList)
                                                        {
                                                            var enumValue = item as Enum;
                                                            if (enumValue != null)
                                                                strList.Add(enumValue.ToString());
                                                        }

                                                        SaveToRegStringList(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, strList.ToArray());
                                                    }
                                                }
                                                catch { }
                                                break;
                                            }

                                        default:
                                            break;

                                    }
                                }
                                else
                                {
                                    switch (prop.TypeName)
                                    {
                                        case "String":
                                            {
                                                // A null string is stored as an empty REG_SZ rather
                                                // than skipped.
                                                var lString = (string)value;
                                                if (lString == null)
                                                    lString = "";
                                                SaveToRegString(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, lString);
                                                break;
                                            }
                                        case "Int32":
                                            {
                                                // Unboxing a null or non-int value throws here, and
                                                // the outer catch then ends the whole save silently.
                                                SaveToRegInt32(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, (int)value);
                                                break;
                                            }
                                        case "Boolean":
                                            {
                                                SaveToRegBoolean(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, (bool)value);
                                                break;
                                            }
                                        case "enum":
                                            {
                                                // Only enums whose GetEnumValueType is Int32 are
                                                // saved, written by member name as REG_SZ so the
                                                // scalar enum reader can match the name back.
                                                var lType = prop.GetEnumValueType();
                                                if ( lType != null)
                                                {
                                                    var lTypeName = lType.Name;
                                                    if ( lTypeName == "Int32")
                                                    {
                                                        string strValue = value.ToString();
                                                        SaveToRegString(RegKeyMachineEntry, RegKeyUserEntry, prop.RegName, strValue);
                                                    }
                                                }
                                                break;
                                            }
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }


            }
            catch { }
        }

        /// <summary>
        /// Saves the default target; does nothing until ConfigRegPath and ConfigObject are both
        /// set.
        /// </summary>
        public static void Save( string Property=null)
        {
            if (ConfigRegPath == null || ConfigObject == null)
                return;

            Save(ConfigRegPath, ConfigObject, Property);

        }

        /// <summary>
        /// Rebuilds descriptors and returns the IsSetByUser flag from the metadata stored on the
        /// object, so the answer reflects earlier Load calls. Returns false when the object has no
        /// attributed members or Property matches no key.
        /// </summary>
        public static bool IsPropertySetByUser(string Property, object Config)
        {
            var properties = getProperties(Config);
            if (properties == null || properties.Count == 0)
                return false;

            if ( properties.TryGetValue(Property, out var Entry ) )
            {
                return Entry.FieldInfoEx.IsSetByUser;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as IsPropertySetByUser, but returns the policy assigned from central
        /// parameters, or Default when nothing matches.
        /// </summary>
        public static enumConfigPolicy GetPropertyPolicy(string Property, object Config)
        {
            var properties = getProperties(Config);
            if (properties == null || properties.Count == 0)
                return enumConfigPolicy.Default;

            if (properties.TryGetValue(Property, out var Entry))
            {
                return Entry.FieldInfoEx.Policy;
            }
            return enumConfigPolicy.Default;
        }

        /// <summary>
        /// Applies one level of central parameters, then recurses into its SubItems. An item
        /// matches the descriptor whose key is path\Name; for example, item Proxy inside SubItems
        /// key Network matches the key "Network\Proxy". Names with no descriptor are ignored. A
        /// failing item is logged and skipped without stopping the rest.
        /// </summary>
        private static void LoadFromCentralParameters(cConfigHelperParameterList CentralParameters, cConfigHelperPropertyInfos Config, string path=null )
        {
            MethodBase l_MethodInfo = null;
            // Begin and end entries are logged only at debug level, so the recursion adds no log
            // entries otherwise.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                l_MethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(l_MethodInfo);
            }

            try
            {
                foreach (var cpItem in CentralParameters.Items.Values)
                {
                    try
                    {
                        var cpPath = path ?? string.Empty;
                        if (!string.IsNullOrEmpty(cpPath))
                            cpPath += "\\";
                        cpPath += cpItem.Name;

                        if (!Config.TryGetValue(cpPath, out var prop))
                            continue;

                        // A recognised policy name is stored even when no value follows. A
                        // non-default policy makes LoadFromRegistry skip this property, so
                        // registry values cannot override it during this load.
                        if (ReadFromStringEnum(cpItem?.Policy, typeof(enumConfigPolicy), out var policyValue))
                            prop.FieldInfoEx.Policy = (enumConfigPolicy)policyValue;

                        object cValue = null;
                        // A list descriptor takes only ValueList and a scalar only Value; a
                        // mismatch leaves cValue null and nothing is set.
                        if (prop.IsList && cpItem.ValueList != null)
                        {
                            switch (prop.TypeName)
                            {
                                case "String":
                                    // String lists are passed on as the ValueList object itself,
                                    // without trimming or dropping blanks.
                                    cValue = cpItem.ValueList;
                                    break;
                                case "Int32":
                                    {
                                        var lList = new List<int>();
                                        cValue = lList;
                                        foreach (var strVal in cpItem.ValueList)
                                        {
                                            // Unparsable entries are dropped, so "1", "x", "3"
                                            // yields [1, 3].
                                            if (ReadFromStringInt32(strVal, out var intValue))
                                                lList.Add(intValue);
                                        }
                                        break;
                                    }
                                case "Boolean":
                                    {
                                        var lList = new List<bool>();
                                        cValue = lList;
                                        foreach (var strVal in cpItem.ValueList)
                                        {
                                            if (ReadFromStringBoolean(strVal, out var boolValue))
                                                lList.Add(boolValue);
                                        }
                                        break;
                                    }
                                case "enum":
                                    {
                                        // Builds a List<TEnum> by reflection because the enum type
                                        // is known only at run time. Names that match no member
                                        // are dropped.
                                        var enumType = prop.GetValueType();
                                        var listGenericType = typeof(List<>);
                                        var listType = listGenericType.MakeGenericType(new Type[] { enumType });
                                        var lList = Activator.CreateInstance(listType);
                                        var methodAdd = listType.GetMethod("Add");
                                        cValue = lList;
                                        foreach (var strVal in cpItem.ValueList)
                                        {
                                            if (ReadFromStringEnum(strVal, enumType, out var intVal))
                                            {
                                                var objVal = Enum.ToObject(enumType, intVal);
                                                methodAdd.Invoke(lList, new object[] { objVal });
                                            }
                                        }
                                        break;
                                    }
                                default:
                                    break;

                            }
                        }
                        else if ( prop.IsList == false && cpItem.Value != null)
                        {
                            switch (prop.TypeName)
                            {
                                case "String":
                                    cValue = cpItem.Value;
                                    break;
                                case "Int32":
                                    {
                                        if (ReadFromStringInt32(cpItem.Value, out var intVal))
                                            cValue = intVal;
                                        break;
                                    }
                                case "Boolean":
                                    {
                                        if (ReadFromStringBoolean(cpItem.Value, out var boolVal))
                                            cValue = boolVal;
                                        break;
                                    }
                                case "enum":
                                    {
                                        // Scalar enums are passed on as their int value rather
                                        // than as an enum object; only the list branch converts
                                        // with Enum.ToObject.
                                        var enumType = prop.GetValueType();
                                        if (ReadFromStringEnum(cpItem.Value, enumType, out var intVal))
                                            cValue = intVal;
                                        break;
                                    }
                                default:
                                    break;
                            }
                        }

                        if ( cValue != null)
                            prop.SetValue(cValue, prop.FieldInfoEx.Policy != enumConfigPolicy.Default);
                    }
                    catch(Exception ex)
                    {
                        cLogManager.LogException(ex);
                    }

                }

                // Sub-levels are processed after this level's items, and their keys extend the
                // path: path "A" and key "B" give "A\B".
                if (CentralParameters.SubItems != null)
                {
                    foreach (var csbItem in CentralParameters.SubItems)
                    {
                        try
                        {
                            var cpPath = path ?? string.Empty;
                            if (!string.IsNullOrEmpty(cpPath))
                                cpPath += "\\";
                            cpPath += csbItem.Key;
                            LoadFromCentralParameters(csbItem.Value, Config, cpPath);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.LogException(ex);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally
            {
                if (l_MethodInfo != null)
                    cLogManager.LogMethodEnd(l_MethodInfo);

            }

        }

        /// <summary>
        /// Applies application settings by name. A descriptor's full name becomes a setting name by
        /// replacing backslashes with underscores and lower-casing, so Network\Proxy looks for the
        /// setting "network_proxy". Values are parsed from their string form, lists are separated
        /// by '|', and every value is applied with false as the second SetValue argument.
        /// </summary>
        private static void LoadFromAppSettings(SettingsPropertyValueCollection AppSettingProperties, Dictionary<string, cPropertyInfo> Config )
        {
            // Names are lower-cased so the match ignores case. Two settings whose names differ
            // only in case make Add throw, which ends the whole Load through its catch.
            var settings = new Dictionary<string, string>(AppSettingProperties.Count);
            foreach ( SettingsPropertyValue pv in AppSettingProperties )
            {
                // Settings with a null value are left out, so they never override anything.
                if (pv.PropertyValue != null)
                    settings.Add(pv.Name.ToLowerInvariant(), pv.PropertyValue.ToString());
            }

            foreach( var prop in Config.Values)
            {
                var fName = prop.FullName.Replace('\\', '_').ToLowerInvariant();

                if ( settings.TryGetValue(fName, out var value))
                {
                    if ( prop.IsList)
                    {
                        // Example: "a| b ||c" gives ["a", "b", "c"], since the text is split on
                        // '|', blank pieces are dropped and the rest are trimmed.
                        var strParts = value?.Split('|')?.Where((s) => (s != null) && !string.IsNullOrWhiteSpace(s))?.Select((s) => s.Trim())?.ToList();
                        switch (prop.TypeName)
                        {
                            case "String":
                                {
                                    prop.SetValue(strParts, false);
                                    break;
                                }
                            case "Int32":
                                {
                                    var lList = new List<int>();
                                    // Unparsable parts are dropped rather than failing the whole
                                    // list.
                                    foreach( var strPart in strParts)
                                    {
                                        if (ReadFromStringInt32(strPart, out var intPart))
                                            lList.Add(intPart);
                                    }
                                    prop.SetValue(lList, false);
                                    break;
                                }
                            case "Boolean":
                                {
                                    var lList = new List<bool>();
                                    foreach (var strPart in strParts)
                                    {
                                        if (ReadFromStringBoolean(strPart, out var boolPart))
                                            lList.Add(boolPart);
                                    }
                                    prop.SetValue(lList, false);
                                    break;
                                }
                            case "enum":
                                {
                                    var enumType = prop.GetValueType();
                                    var listGenericType = typeof(List<>);
                                    var listType = listGenericType.MakeGenericType(new Type[] { enumType });
                                    var lList = Activator.CreateInstance(listType);
                                    var methodAdd = listType.GetMethod("Add");
                                    foreach (var strPart in strParts)
                                    {
                                        if (ReadFromStringEnum(strPart, enumType, out var intVal))
                                        {
                                            var objVal = Enum.ToObject(enumType, intVal);
                                            methodAdd.Invoke(lList, new object[] { objVal });
                                        }
                                    }

                                    prop.SetValue(lList, false);
                                    break;
                                }

                            default:
                                break;
                        }
                    } else
                    {
                        switch (prop.TypeName)
                        {
                            case "String":
                                {
                                    prop.SetValue(value, false);
                                    break;
                                }
                            case "Int32":
                                {
                                    if ( ReadFromStringInt32(value, out var intValue))
                                        prop.SetValue(intValue, false);
                                    break;
                                }
                            case "Boolean":
                                {
                                    if ( ReadFromStringBoolean(value, out var boolValue))
                                        prop.SetValue(boolValue, false);
                                    break;
                                }
                            case "enum":
                                {
                                    // Scalar enums are applied only when GetEnumValueType reports
                                    // Int32, and then as the int value of the member matched by
                                    // name.
                                    var lEnum = prop.GetEnumValueType();
                                    if ( lEnum != null)
                                    {
                                        var lTypeName = lEnum.Name;
                                        if ( lTypeName == "Int32")
                                        {
                                            if (ReadFromStringEnum(value, prop.GetValueType(), out var intValue))
                                            {
                                                prop.SetValue(intValue, false);
                                            }
                                        }
                                    }
                                    
                                    break;
                                }
                            default:
                                break;

                        }
                    }
                    
                }
            }
        }


        /// <summary>
        /// Reads each descriptor's value from RegPath under RegKey, opening the subkeys read-only.
        /// Descriptors without a name, with a non-default policy, or without their own subkey are
        /// skipped. A value that is missing or cannot be parsed leaves the property untouched. Any
        /// exception ends the pass silently.
        /// </summary>
        private static void LoadFromRegistry(RegistryKey RegKey, string RegPath, cConfigHelperPropertyInfos Config)
        {
            try
            {
                using (RegistryKey RegKeyConfig = RegKey.OpenSubKey(RegPath, false))
                {
                    if (RegKeyConfig != null)
                    {
                        foreach (var prop in Config.Values)
                        {
                            if (prop.Name == null || prop.Name == "")
                                continue;

                            // The policy comes from central parameters, set earlier in this Load
                            // or kept from an earlier call, and it shields the property from both
                            // HKLM and HKCU.
                            if ( prop.FieldInfoEx.Policy != enumConfigPolicy.Default)
                            {
                                continue;
                            }

                            // prop.RegPath is relative to the configuration key, mirroring the
                            // subkey that Save creates for the same descriptor.
                            using (RegistryKey RegKeyEntry = RegKeyConfig.OpenSubKey(prop.RegPath, false))
                            {
                                if (RegKeyEntry == null)
                                    continue;

                                if (prop.IsList)
                                {
                                    switch (prop.TypeName)
                                    {
                                        case "String":
                                            {
                                                // Lists are read only from REG_MULTI_SZ values; any
                                                // other value kind leaves the property unchanged.
                                                if (ReadFromRegStringList(RegKeyEntry, prop.RegName, out var lStringList))
                                                    prop.SetValue(lStringList, true);
                                                break;
                                            }
                                        case "Int32":
                                            {
                                                if ( ReadFromRegStringList(RegKeyEntry,prop.RegName, out var StringList))
                                                {
                                                    var lIntList = new List<int>();
                                                    foreach ( var entry in StringList)
                                                    {
                                                        if (ReadFromStringInt32(entry, out var intEntry))
                                                            lIntList.Add(intEntry);
                                                    }
                                                    prop.SetValue(lIntList, true);

                                                }
                                                break;
                                            }
                                        case "Boolean":
                                            {
                                                if ( ReadFromRegStringList(RegKeyEntry, prop.RegName, out var StringList))
                                                {
                                                    var lBoolList = new List<bool>();
                                                    foreach ( var entry in StringList)
                                                    {
                                                        if ( ReadFromStringBoolean(entry, out var boolEntry))
                                                            lBoolList.Add(boolEntry);
                                                    }

                                                    prop.SetValue(lBoolList, true);
                                                }
                                                break;
                                            }
                                        case "enum":
                                            {
                                                if ( ReadFromRegStringList(RegKeyEntry,prop.RegName, out var StringList))
                                                {
                                                    // The List<TEnum> is built by reflection here as
                                                    // well; names that match no enum member are dropped.
                                                    var enumType = prop.GetValueType();
                                                    var listGenericType = typeof(List<>);
                                                    var listType = listGenericType.MakeGenericType(new Type[] { enumType });
                                                    var lEnumList = Activator.CreateInstance(listType);
                                                    var methodAdd = listType.GetMethod("Add");
                                                    foreach (var entry in StringList)
                                                    {
                                                        if ( ReadFromStringEnum(entry, enumType, out var enumEntry))
                                                        {
                                                            var enumEntryObj = Enum.ToObject(enumType, enumEntry);
                                                            methodAdd.Invoke(lEnumList, new object[] { enumEntryObj });
                                                        }
                                                    }
                                                    prop.SetValue(lEnumList, true);
                                                }
                                                break;
                                            }
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (prop.TypeName)
                                    {
                                        case "String":
                                            {
                                                if ( ReadFromRegString(RegKeyEntry,prop.RegName, out var lString))
                                                    prop.SetValue(lString, true);
                                                break;
                                            }
                                        case "Int32":
                                            {
                                                if ( ReadFromRegInt32(RegKeyEntry, prop.RegName, out var lInt32))
                                                    prop.SetValue(lInt32, true);
                                                break;
                                            }
                                        case "Boolean":
                                            {
                                                if ( ReadFromRegBoolean(RegKeyEntry, prop.RegName, out var lBoolean))
                                                    prop.SetValue(lBoolean, true);
                                                break;
                                            }
                                        case "enum":
                                            {
                                                var lEnum = prop.GetEnumValueType();
                                                if (lEnum != null)
                                                {
                                                    var lTypeName = lEnum.Name;
                                                    if ( lTypeName == "Int32" )
                                                    {
                                                        // The int passed on is the member's numeric value from
                                                        // ReadFromStringEnum.
                                                        if (ReadFromRegEnum(RegKeyEntry, prop.RegName, prop.GetValueType(), out var lInt32))
                                                            prop.SetValue(lInt32, true);
                                                    }
                                                }
                                                break;
                                            }

                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts only a multi-string value, which arrives as string[]; a missing value or any
        /// other kind gives false. Blank entries are removed and the rest trimmed, so {" a ", "",
        /// "b"} becomes ["a", "b"].
        /// </summary>
        public static bool ReadFromRegStringList(RegistryKey RegKey, string Name, out List<string> Value)
        {
            Value = null;
            try
            {
                var objValue = RegKey.GetValue(Name);
                if (objValue is string[] strList)
                {
                    Value = strList.Where((s) => (s != null) && !string.IsNullOrWhiteSpace(s)).Select((s) => s.Trim()).ToList();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns any value kind as text through ToString, so a DWORD 5 reads as "5". That is how
        /// the Int32, Boolean and enum readers accept both string and numeric values. A null key or
        /// a missing value gives false.
        /// </summary>
        public static bool ReadFromRegString(RegistryKey RegKey, string Name, out string Value)
        {
            Value = null;

            try
            {
                if (RegKey == null)
                    return false;

                string lValue = RegKey.GetValue(Name)?.ToString();
                if (lValue != null)
                {
                    Value = lValue;
                    return true;
                }
            }
            catch { }

            return false;
        }
        /// <summary>
        /// Matches an enum member name case-insensitively and returns its numeric value. For
        /// enum { A = 5, B = 10 }, "b" gives 10, which callers turn back with Enum.ToObject.
        /// </summary>
        public static bool ReadFromStringEnum(string strVal, Type objType, out int Value)
        {
            Value = 0;

            if ( strVal == null)
                return false;

            // Compares names only, so a numeric string such as "5" never matches, and with no
            // match Value stays 0. A null string returns false before the enum type is looked at.
            var enumValues = Enum.GetValues(objType);
            foreach ( var enumValue in enumValues)
            {
                if (enumValue.ToString().ToUpperInvariant() == strVal.ToUpperInvariant())
                {
                    Value = Convert.ToInt32(enumValue);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the value as text and matches it to a member name, so a value stored as a number
        /// becomes digits and does not match.
        /// </summary>
        public static bool ReadFromRegEnum(RegistryKey RegKey, string Name, Type objType, out int Value)
        {
            Value = 0;

            if (ReadFromRegString(RegKey, Name, out var strVal) == false)
                return false;

            return ReadFromStringEnum(strVal, objType, out Value);
        }

        /// <summary>
        /// Uses int.TryParse with the current culture. Null, non-numeric and out-of-range text all
        /// return false with Value 0.
        /// </summary>
        public static bool ReadFromStringInt32(string strVal, out int Value)
        {
            Value = 0;
            try
            {
                if (int.TryParse(strVal, out var lValue))
                {
                    Value = lValue;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A DWORD is turned into its decimal text and parsed back; a REG_SZ holding digits works
        /// the same way.
        /// </summary>
        public static bool ReadFromRegInt32(RegistryKey RegKey, string Name, out int Value)
        {
            Value = 0;

            try
            {
                if (RegKey == null)
                    return false;

                string strValue = RegKey.GetValue(Name)?.ToString();
                return ReadFromStringInt32(strValue, out Value);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Accepts 0/1, true/false and yes/no in any letter case: "Yes" gives true, while "2"
        /// returns false. A null string throws on ToUpperInvariant, and the catch turns that into a
        /// false result.
        /// </summary>
        public static bool ReadFromStringBoolean(string strVal, out bool Value)
        {
            Value = false;

            try
            {
                strVal = strVal.ToUpperInvariant();
                switch ( strVal)
                {
                    case "0":
                    case "FALSE":
                    case "NO":
                        Value = false;
                        return true;
                    case "1":
                    case "TRUE":
                    case "YES":
                        Value = true;
                        return true;
                    default:
                        break;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Goes through the string reader, so a DWORD 1 and a REG_SZ "true" both give true, while a
        /// DWORD 2 fails.
        /// </summary>
        public static bool ReadFromRegBoolean(RegistryKey RegKey, string Name, out bool Value)
        {
            Value = false;

            try
            {

                if (RegKey == null)
                    return false;

                if (ReadFromRegString(RegKey, Name, out var strValue))
                    return ReadFromStringBoolean(strValue, out Value);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Writes a user override for one string value. When HKLM holds the same text, the user
        /// value is deleted instead so the machine value shows through. If there is no user value
        /// to delete, DeleteValue throws and the outer catch ends the call quietly.
        /// </summary>
        private static void SaveToRegString(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, string Value)
        {
            try
            {
                if (Value == null)
                    Value = "";

                bool DeleteEntry = false;
                if ( RegKeyMachine != null && ReadFromRegString(RegKeyMachine, Name, out var originalValue))
                {
                    if (Value == originalValue)
                        DeleteEntry = true;
                }

                if ( DeleteEntry)
                {
                    RegKeyUser.DeleteValue(Name);
                } else
                {
                    try
                    {
                        // An existing user value of another kind is deleted first, so the value
                        // ends up as REG_SZ.
                        if (RegKeyUser.GetValue(Name) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.String)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }
                    } catch { }
                    RegKeyUser.SetValue(Name, Value, RegistryValueKind.String);
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Same override rule as SaveToRegString, written as a DWORD. The machine value is read as
        /// text and parsed, so a machine REG_SZ "7" equals 7 and removes the user value.
        /// </summary>
        private static void SaveToRegInt32(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, int Value)
        {
            try
            {

                bool DeleteEntry = false;
                if (RegKeyMachine != null && ReadFromRegInt32(RegKeyMachine, Name, out var originalValue))
                {
                    if (Value == originalValue)
                        DeleteEntry = true;
                }

                if (DeleteEntry)
                    {
                        RegKeyUser.DeleteValue(Name);
                    } else
                    {

                        try
                        {
                            if (RegKeyUser.GetValue(Name) != null)
                                if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.DWord)
                                {
                                    RegKeyUser.DeleteValue(Name);
                                }
                        }
                        catch { }
                        RegKeyUser.SetValue(Name, Value, RegistryValueKind.DWord);
                    }
                } catch { }
        }
        
        /// <summary>
        /// Same override rule for a flag. Equality with HKLM goes through ReadFromRegBoolean, so a
        /// machine "yes" equals true and removes the user value.
        /// </summary>
        private static void SaveToRegBoolean(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, bool Value)
        {
            try
            {
                bool DeleteEntry = false;
                if (RegKeyMachine != null && ReadFromRegBoolean(RegKeyMachine, Name, out var originalValue))
                {
                    if (Value == originalValue)
                        DeleteEntry = true;
                }

                if (DeleteEntry)
                {
                    RegKeyUser.DeleteValue(Name);
                }
                else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.DWord)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }

                    }
                    catch { }

                    // Stored as DWORD 0 or 1, which reads back through the "0" and "1" cases of
                    // ReadFromStringBoolean.
                    ushort lValue = 0;
                    if (Value)
                        lValue = 1;
                    RegKeyUser.SetValue(Name, lValue, RegistryValueKind.DWord);
                }
            }
            catch { }
        }
   
        /// <summary>
        /// Writes a REG_MULTI_SZ override. The new list is compared in order, exactly as given,
        /// against the machine list after the machine list's blanks are removed and its entries
        /// trimmed, so ["a "] never equals a machine "a". A null Value throws in SequenceEqual, and
        /// the catch ends the call.
        /// </summary>
        private static void SaveToRegStringList(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, string[] Value)
        {
            try
            {

                bool DeleteEntry = false;
                if ( RegKeyMachine != null  && ReadFromRegStringList(RegKeyMachine, Name, out var originalValue))
                {
                    if ( Value.SequenceEqual(originalValue))
                        DeleteEntry = true;
                }
                if ( DeleteEntry)
                {
                    RegKeyUser.DeleteValue(Name);
                } else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.MultiString)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }

                    }
                    catch { }
                    RegKeyUser.SetValue(Name, Value, RegistryValueKind.MultiString);
                }
            }
            catch { }
        }
    }
}
