// Stand-in for the workflow designer's System.Activities.Presentation (WPF, not in Mono): only the
// attribute table the designer metadata fills and the editor base type it names. The designer's
// dialogs themselves are not rebuilt.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities.Presentation.Metadata
{
    /// <summary>Collects the attributes that designer metadata attaches to members of activity types.</summary>
    public class AttributeTableBuilder
    {
        private readonly List<KeyValuePair<(Type, string), Attribute>> entries = new List<KeyValuePair<(Type, string), Attribute>>();

        public void AddCustomAttributes(Type ownerType, string memberName, params Attribute[] attributes)
        {
            if (ownerType == null) throw new ArgumentNullException(nameof(ownerType));
            if (memberName == null) throw new ArgumentNullException(nameof(memberName));
            foreach (Attribute a in attributes)
                entries.Add(new KeyValuePair<(Type, string), Attribute>((ownerType, memberName), a));
        }

        /// <summary>What the designer host reads after the metadata has registered.</summary>
        public AttributeTable CreateTable() => new AttributeTable(entries.ToLookup(e => e.Key, e => e.Value));
    }

    public sealed class AttributeTable
    {
        private readonly ILookup<(Type, string), Attribute> attributes;

        internal AttributeTable(ILookup<(Type, string), Attribute> attributes) => this.attributes = attributes;

        public IEnumerable<Attribute> GetCustomAttributes(Type ownerType, string memberName) => attributes[(ownerType, memberName)];

        /// <summary>Throws when an entry names a member its type does not have (member names are case-sensitive).</summary>
        public void ValidateTable()
        {
            var missing = attributes.Select(g => g.Key).Where(k => k.Item1.GetMember(k.Item2).Length == 0).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("Attribute table names unknown members: " + string.Join(", ", missing.Select(k => k.Item1.Name + "." + k.Item2)));
        }
    }
}

namespace System.Activities.Presentation.PropertyEditing
{
    /// <summary>Base of the property editors that open a dialog in the designer.</summary>
    public class DialogPropertyValueEditor { }
}
