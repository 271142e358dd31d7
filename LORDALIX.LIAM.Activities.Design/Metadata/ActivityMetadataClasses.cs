/*
 * Registers workflow-designer metadata for four activities, so that chosen properties of each are
 * edited through a variables dialog in the property grid. Each metadata class derives from
 * ActivityMetadata of its activity type and, in its RegisterMetadata override, adds to the given
 * AttributeTableBuilder one EditorAttribute and one VariablesEditorArgumentsAttribute per listed
 * property. Properties are named by string, and the ArgumentDirection passed to
 * VariablesEditorArgumentsAttribute separates values the activity reads (In) from values it
 * produces (Out). The classes share no state; each writes only its own entries into the builder it
 * receives.
 */
using System;
using System.Activities;
using System.Activities.Presentation.Metadata;
using System.Activities.Presentation.PropertyEditing;
using System.ComponentModel;
using Matrix42.Workflows.Activities.Design;
using Matrix42.Workflows.Activities.Design.ArgumentEditor.EditorArguments;
using Matrix42.Workflows.Activities.Design.Metadata;

namespace LORDALIX.LIAM.Activities.Design.Metadata
{
    /// <summary>
    /// Covers one input, ConfigID, and one output, DataAreas.
    /// </summary>
    public class C4ITLIAMGetDataAreasFromProviderActivityMetadata : ActivityMetadata<C4ITLIAMGetDataAreasFromProviderActivity>
    {
        public override void RegisterMetadata(AttributeTableBuilder builder)
        {
            // The first EditorAttribute argument is the editor type and the second its base type;
            // passing DialogPropertyValueEditor makes the grid open the editor as a dialog instead
            // of editing inline.
            builder.AddCustomAttributes(this.Activity, "ConfigID", new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // Same editor as ConfigID; only the direction changes, so the editor is told this
            // property is an Out value.
            builder.AddCustomAttributes(this.Activity, "DataAreas", new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });

        }
    }
    /// <summary>
    /// Same shape as the data-areas metadata: ConfigID in, SecurityGroups out.
    /// </summary>
    public class C4ITLIAMGetSecurityGroupsFromProviderActivityMetadata : ActivityMetadata<C4ITLIAMGetSecurityGroupsFromProviderActivity>
    {
        public override void RegisterMetadata(AttributeTableBuilder builder)
        {
            builder.AddCustomAttributes(this.Activity, "ConfigID", new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // Marked Out, so the editor is told this property is an Out value rather than an In
            // value.
            builder.AddCustomAttributes(this.Activity, "SecurityGroups", new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });
        }
    }
    /// <summary>
    /// Registers two inputs, ConfigID and Password, and two outputs, Success and Message.
    /// </summary>
    public class C4ITLIAMInitializeProviderActivityMetadata : ActivityMetadata<C4ITLIAMInitializeProviderActivity>
    {
        public override void RegisterMetadata(AttributeTableBuilder builder)
        {
            // Each string must match the activity's property casing exactly.
            builder.AddCustomAttributes(this.Activity, "ConfigID", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // Password gets the same editor pair and In direction as ConfigID; nothing here sets
            // it apart from the other inputs.
            builder.AddCustomAttributes(this.Activity, "Password", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // The Out registrations follow the In ones, but order carries no meaning: each call
            // targets its own property name, so the calls are independent.
            builder.AddCustomAttributes(this.Activity, "Success", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });
            builder.AddCustomAttributes(this.Activity, "Message", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });
        }
    }
    /// <summary>
    /// The largest set: eight inputs, from ConfigID through AdditionalOwners, then two outputs,
    /// Success and CreatedTeamId.
    /// </summary>
    public class C4ITLIAMCloneTeamActivityMetadata : ActivityMetadata<C4ITLIAMCloneTeamActivity>
    {
        public override void RegisterMetadata(AttributeTableBuilder builder)
        {
            // A property added to the activity later needs its own call in this method with a
            // matching name; no registration is derived from the activity type.
            builder.AddCustomAttributes(this.Activity, "ConfigID", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "TeamId", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "Name", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "Description", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "Visibility", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // Every entry in this method uses the same editor pair, so only the property name and
            // the direction differ between calls.
            builder.AddCustomAttributes(this.Activity, "PartsToClone", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "AdditionalMembers", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            builder.AddCustomAttributes(this.Activity, "AdditionalOwners", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.In) });
            // The direction switches to Out from here to the end of the method: Success and
            // CreatedTeamId are the two values this activity produces.
            builder.AddCustomAttributes(this.Activity, "Success", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });
            // Last registration; the property name is a plain string, so a renamed activity
            // property is not caught when this code compiles.
            builder.AddCustomAttributes(this.Activity, "CreatedTeamId", 
                new Attribute[] { new EditorAttribute(typeof(VariablesEditor), typeof(DialogPropertyValueEditor)), 
                new VariablesEditorArgumentsAttribute(true, ArgumentDirection.Out) });
        }
    }
}
