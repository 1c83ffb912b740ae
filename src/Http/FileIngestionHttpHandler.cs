using System.CodeDom.Compiler;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Http handler definition for OpenApi endpoints defined in IFileIngestionWebService.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    internal class FileIngestionHttpHandler : HttpHandler<IFileIngestionWebService>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileIngestionHttpHandler" /> class.
        /// </summary>
        /// <param name="messageService">The message service.</param>
        /// <param name="workSubscriber">The work subscriber.</param>
        /// <param name="instanceSubscriber">The instance subscriber.</param>
        /// <param name="target">The target.</param>
        public FileIngestionHttpHandler(MessageService messageService,
            MessageSubscriber workSubscriber,
            MessageSubscriber instanceSubscriber,
            IFileIngestionWebService target)
            : base(messageService, workSubscriber, instanceSubscriber, target)
        {
        }
    }
}
