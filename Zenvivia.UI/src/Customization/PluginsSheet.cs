namespace Zenvivia.UI.Customization;

// The one open sheet beneath the plugins inventory: a zip ingestion, or a plugin deletion.
internal abstract record PluginsSheet
{
    /// <summary>
    /// Distinguishes which sheet is open. Delete sheets also differ per plugin.
    /// </summary>
    public abstract string Id { get; }

    public sealed record Upload(PluginUploadModel Model) : PluginsSheet
    {
        public override string Id => "upload";
    }

    public sealed record Delete(PluginDeleteTarget Target) : PluginsSheet
    {
        /// <summary>
        /// A conflict retry keeps the same plugin and therefore the same id, even though the target
        /// switches to forced.
        /// </summary>
        public override string Id => "delete:" + Target.Plugin.Id;
    }
}
