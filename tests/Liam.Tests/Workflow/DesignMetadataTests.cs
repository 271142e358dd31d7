/*
 * Registers the four activity metadata classes into one AttributeTableBuilder, as a designer host
 * would, and validates the built table. It then checks that three named arguments each get
 * VariablesEditor as their editor, with exactly one VariablesEditorArgumentsAttribute giving the
 * expected direction.
 */
using System;
using System.Activities;
using System.Activities.Presentation.Metadata;
using System.ComponentModel;
using System.Linq;
using LORDALIX.LIAM.Activities;
using LORDALIX.LIAM.Activities.Design.Metadata;
using Matrix42.Workflows.Activities.Design;
using Matrix42.Workflows.Activities.Design.ArgumentEditor.EditorArguments;
using Xunit;

namespace Liam.Tests.Workflow
{
	/// <summary>The designer metadata as the designer host registers it.</summary>
	public class DesignMetadataTests
	{
		[Fact]
		public void RegisterMetadata_VariableEditorsOnNamedArguments()
		{
			var Builder = new AttributeTableBuilder();
			new C4ITLIAMGetDataAreasFromProviderActivityMetadata().RegisterMetadata(Builder);
			new C4ITLIAMGetSecurityGroupsFromProviderActivityMetadata().RegisterMetadata(Builder);
			new C4ITLIAMInitializeProviderActivityMetadata().RegisterMetadata(Builder);
			new C4ITLIAMCloneTeamActivityMetadata().RegisterMetadata(Builder);
			var Table = Builder.CreateTable();

			// Throws if the table is not valid, for example if an attribute was registered for a
			// member the activity type does not have.
			Table.ValidateTable();
			// In marks the input ConfigID, and Out marks the two outputs.
			foreach (var (Activity, Member, Direction) in new[] { (typeof(C4ITLIAMGetDataAreasFromProviderActivity), "ConfigID", ArgumentDirection.In),
				(typeof(C4ITLIAMGetSecurityGroupsFromProviderActivity), "SecurityGroups", ArgumentDirection.Out), (typeof(C4ITLIAMCloneTeamActivity), "CreatedTeamId", ArgumentDirection.Out) })
			{
				var Attributes = Table.GetCustomAttributes(Activity, Member).ToList();
				// EditorAttribute keeps the editor as a type name string, so the comparison uses
				// the assembly-qualified name. Single fails if a member has no such attribute or
				// more than one.
				Assert.Equal(typeof(VariablesEditor).AssemblyQualifiedName, Attributes.OfType<EditorAttribute>().Single().EditorTypeName);
				Assert.Equal(Direction, Attributes.OfType<VariablesEditorArgumentsAttribute>().Single().Direction);
			}
		}
	}
}
