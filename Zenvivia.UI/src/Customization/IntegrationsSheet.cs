/*
 * Models which integrations sheet is open as record cases, each carrying its data and an Id made
 * of a kind prefix plus the edited item's id.
 */
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

internal abstract record IntegrationsSheet
{
    public abstract string Id { get; }

    public sealed record Form(IntegrationFormModel Model) : IntegrationsSheet
    {
        /// <summary>
        /// A null FixedProduct interpolates as empty, so every such form shares the Id "form:".
        /// </summary>
        public override string Id => $"form:{Model.FixedProduct?.Id}";
    }

    public sealed record Rename(IntegrationRenameModel Model) : IntegrationsSheet
    {
        public override string Id => $"rename:{Model.Integration.Id}";
    }

    public sealed record Secret(SecretEditModel Model) : IntegrationsSheet
    {
        public override string Id => $"secret:{Model.Integration.Id}";
    }

    public sealed record Delete(Integration Integration) : IntegrationsSheet
    {
        public override string Id => $"delete:{Integration.Id}";
    }
}
