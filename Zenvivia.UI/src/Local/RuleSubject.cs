/*
 * Closed hierarchy of rule subjects: the private constructor lets only the nested Write, Read and
 * Command records derive from it.
 */
using Zenvivia.Core.Chat;
using System.Collections.Generic;

namespace Zenvivia.UI.Local;

public abstract record RuleSubject{
    private RuleSubject(){
    }

    public sealed record Write(string Path) : RuleSubject;
    public sealed record Read(string Path) : RuleSubject;
    public sealed record Command : RuleSubject{
        /// <summary>
        /// Record equality compares this field, so two commands compare equal exactly when
        /// ValueList's own equality treats their prefixes as equal.
        /// </summary>
        private readonly ValueList<string> prefix = [];

        public Command(IEnumerable<string> prefix){
            this.prefix = ValueList.From(prefix);
        }

        public IReadOnlyList<string> Prefix => prefix;
    }
}
