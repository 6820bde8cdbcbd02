using System;
using System.Linq;

namespace Meltavex.PostgreSql.InstallationSupport
{
    /// <summary>
    /// Represents a single Postgres configuration property.
    /// PostgreSQL reads configuration information from three files: postgresql.conf, pg_hba.conf, and pg_ident.conf. 
    /// These files are traditionally stored in the data directory (although parameters in postgresql.conf can be used 
    /// to specify alternative storage points for these files). With the exception of some parameters noted in postgresql.conf,
    /// only superusers can read or write these configuration files. These files are read on server start-up and when the server 
    /// receives a SIGHUP signal (SIGHUP is normally triggered by executing pg_ctl reload). If you edit the files on a running
    /// system, you will have to SIGHUP the postmaster for the changes to take effect. 
    /// </summary>
    public class ConfigurationProperty
    {
        #region Fields

        public EventHandler OnPropertyChanged;
        private string _plainText;

        #endregion

        #region Properties

        /// <summary>
        /// Indicates this is a property and not just a comment.
        /// </summary>
        public readonly bool IsProperty;

        /// <summary>
        /// Indicates that the value was marked to be ignored by the server.
        /// </summary>
        public bool IsCommentedOut;

        /// <summary>
        /// Indicates that this configuration property was set by Meltavex to meet our needs.
        /// </summary>
        public bool IsSetByMeltavex;

        public string Comment;

        public readonly string Name;

        /// <summary>
        /// The reason that a property was set. This is required if the property is changed
        /// so it can be customized or viewed correctly in the Configuration UI.
        /// </summary>
        public string Reason;

        #endregion

        #region Constructors

        /// <summary>
        /// Parses one file line of the form "name = value #comment^reason~value". A line shorter
        /// than 3 characters or without '=' stays plain text with IsProperty false, and it is
        /// written back verbatim.
        /// </summary>
        public ConfigurationProperty(string entry)
        {
            _plainText = entry;
            if (entry.Length < 3 || !entry.Contains('='))
            {
                return;
            }

            // Parse the entry if it's enabled.
            if (char.IsLetter(entry[0]))
            {
                IsProperty = true;
                Name = entry.Substring(0, entry.IndexOf('=')).Trim();
            }
            // Parse the value if it's disabled.
            else if (entry.Length > 1 && char.IsLetter(entry[1]) && entry[0] == '#')
            {
                IsProperty = true;
                IsCommentedOut = true;
                Name = entry.Substring(1, entry.IndexOf('=') - 1).Trim();
            }

            // Continue parsing for comments or properties.
            if (IsProperty)
            {
                // The search starts after the name so the leading '#' of a commented-out line is
                // not taken as the comment start. In "#port = 5432 # note", the search starts at
                // index 5 and finds '#' at 13, which gives the comment " note".
                var commentStart = entry.IndexOf('#', Name.Length + 1);
                if (commentStart > 0)
                {
                    Comment = entry.Substring(commentStart + 1);
                }
                int reasonStart = -1;
                if (!string.IsNullOrWhiteSpace(Comment))
                {
                    reasonStart = Comment.IndexOf('^');
                }

                // Trim the comment since we will replace it with our modified comment
                string currentValue = null;
                // '^' separates the reason from the human comment, and '~' separates the value
                // that was recorded when the line was written. "#tune^Replication~10" gives the
                // comment "tune", the reason "Replication" and the recorded value "10".
                if (reasonStart >= 0)
                {
                    Reason = Comment.Substring(reasonStart + 1);
                    Comment = Comment.Substring(0, reasonStart);
                    var valueStart = Reason.IndexOf('~');
                    if (valueStart >= 0)
                    {
                        currentValue = Reason.Substring(valueStart + 1);
                        Reason = Reason.Substring(0, valueStart);
                    }
                }

                var valueEnd = entry.IndexOf('=');
                if (commentStart < 0)
                {
                    Value = entry.Substring(valueEnd + 1).Trim();
                }
                else
                {
                    Value = entry.Substring(valueEnd + 1, commentStart - (valueEnd + 1)).Trim();
                }

                // Ownership is claimed only while the recorded value still matches the live value,
                // ignoring case. Editing the value by hand therefore clears IsSetByMeltavex on the
                // next load.
                if (currentValue != null && Value.Equals(currentValue.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    IsSetByMeltavex = true;
                }
            }
        }

        /// <summary>
        /// Builds a new entry. It starts as changed, so ToText builds the line from the fields,
        /// since _plainText is null here.
        /// </summary>
        public ConfigurationProperty(string name, string value, string comment, string reason)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new NotSupportedException("PostgreSQL configuration property must have a name.");
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new NotSupportedException("PostgreSQL configuration property must have a non-null value.");
            }
            if (string.IsNullOrWhiteSpace(comment))
            {
                throw new NotSupportedException("PostgreSQL configuration property must have a comment.");
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new NotSupportedException("A reason for creating this entry is required.");
            }

            IsProperty = true;
            Name = name;
            Value = value;
            Comment = comment;
            Reason = reason;
            IsSetByMeltavex = true;
            HasChanged = true;
        }

        #endregion

        /// <summary>
        /// Indicates this property has been changed or commented.
        /// </summary>
        public bool HasChanged { get; private set; }

        /// <summary>
        /// Indicates this property can be modified by Meltavex, for example if it was not set by Meltavex.
        /// </summary>
        public bool CanBeModified
        {
            // An active line whose value was set by hand returns false.
            get
            {
                return IsCommentedOut || IsSetByMeltavex;
            }
        }

        /// <summary>
        /// The value of the property in the configuration.
        /// Note: Do not allow changing a configuration property's name. If you need this behavior,
        /// remove the existing entry and create a new one.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Setting a value also uncomments the entry and claims it. The event fires after the
        /// fields are updated, so handlers see the new state.
        /// </summary>
        public void SetValue(string newValue, string reason)
        {
            if (string.IsNullOrWhiteSpace(newValue))
            {
                throw new NotSupportedException("PostgreSQL configuration property values must be non-null values.");
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new NotSupportedException("A reason for changing a value is required.");
            }
            Value = newValue;
            Reason = reason;
            HasChanged = true;
            IsCommentedOut = false;
            IsSetByMeltavex = true;
            if (OnPropertyChanged != null)
            {
                OnPropertyChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// The value, comment and reason are kept, so the line is written as "#name = value..." and
        /// is parsed back as commented out.
        /// </summary>
        public void CommentOutValue()
        {
            IsCommentedOut = true;
            HasChanged = true;
            if (OnPropertyChanged != null)
            {
                OnPropertyChanged(this, new EventArgs());
            }
        }

        #region To String & Equals Methods
        public string ToText()
        {
            // Unchanged lines are returned exactly as read, which keeps their spacing and
            // comments.
            if (!IsProperty || !HasChanged)
            {
                return _plainText;
            }

            var text = new System.Text.StringBuilder();
            if (IsCommentedOut)
            {
                text.Append('#');
            }
            text.AppendFormat("{0} = {1}", Name, Value);
            // Pad the comments out
            if (!string.IsNullOrWhiteSpace(Comment) || !string.IsNullOrWhiteSpace(Reason))
            {
                var numberOfTabs = 1;
                // Aims to start the comment near column 40, assuming 8-wide tabs. "port = 5432"
                // has length 11, and (39 - 11) / 8 = 3.5, which truncates to 3, plus 1 gives 4
                // tabs. Lines of length 38 or more get one tab.
                if (text.Length == 39)
                {
                    numberOfTabs = 1;
                }
                else if (text.Length < 40)
                {
                    // Tabs are probably around 8 characters: 
                    // the amount of tabs needed is (desired length - current length)/8.
                    var val = (39 - text.Length) / 8.0;
                    numberOfTabs = 1 + (int)val;
                }
                // Go a little further if we need more Tabs
                for (int i = 0; i < numberOfTabs; ++i)
                {
                    text.Append('\t');
                }
                // A '#' is written whenever there is a comment or a reason, so a reason-only line
                // becomes "#^reason~value".
                text.Append('#');
            }
            if (!string.IsNullOrWhiteSpace(Comment))
            {
                text.Append(Comment);
            }
            if (!string.IsNullOrWhiteSpace(Reason))
            {
                // Writing the value after '~' lets the parsing constructor detect a later hand
                // edit.
                text.Append('^');
                text.Append(Reason);
                text.Append('~');
                text.Append(Value);
            }
            return text.ToString();
        }

        public override string ToString()
        {
            return ToText();
        }

        /// <summary>
        /// Equality ignores comment, reason and ownership. GetHashCode uses the same three fields,
        /// so the two stay consistent.
        /// </summary>
        public bool Equals(ConfigurationProperty other)
        {
            if (other == null)
            {
                return false;
            }
            return IsCommentedOut == other.IsCommentedOut
                && Name == other.Name
                && Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigurationProperty);
        }

        public override int GetHashCode()
        {
            return (IsCommentedOut, Name, Value).GetHashCode();
        }
        #endregion
    }
}
