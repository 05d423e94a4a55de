// Stand-in for Windows PowerShell 5.1's System.Management.Automation: only the members Ralvovel calls; PowerShell itself does not run on Mono.
namespace System.Management.Automation
{
    public class PSObject
    {
        internal PSObject(object baseObject)
        {
            BaseObject = baseObject;
        }

        public object BaseObject { get; }

        public override string ToString() => BaseObject.ToString();
    }

    public class AliasInfo
    {
        internal AliasInfo(string definition)
        {
            Definition = definition;
        }

        public string Definition { get; }

        public override string ToString() => Definition;
    }

    // Only named in the host's signatures.
    public sealed class PSCredential { }

    public enum PSCredentialTypes { }

    public enum PSCredentialUIOptions { }

    public class ProgressRecord { }
}
