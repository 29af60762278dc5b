using Inventor;

namespace ADI2012
{
    internal partial class GatewayEnvironment
    {
        /// <summary>
        /// Hooks the document's selection and close events and the application's edit-object
        /// event while the environment is active.
        /// </summary>
        private void RegisterEvents(_Document document)
        {
            this.documentEvents = document.DocumentEvents;
            this.documentEvents.OnChangeSelectSet += this.OnChangeSelectSetHandler;
            this.documentEvents.OnClose += this.OnCloseDocumentHandler;
            this.inventorApplication.ApplicationEvents.OnNewEditObject += this.OnNewEditObjectHandler;
        }

        /// <summary>
        /// Unhooks what RegisterEvents hooked, from the events it kept.
        /// </summary>
        private void UnregisterEvents(_Document document)
        {
            this.documentEvents.OnChangeSelectSet -= this.OnChangeSelectSetHandler;
            this.documentEvents.OnClose -= this.OnCloseDocumentHandler;
            this.inventorApplication.ApplicationEvents.OnNewEditObject -= this.OnNewEditObjectHandler;
        }
    }
}
