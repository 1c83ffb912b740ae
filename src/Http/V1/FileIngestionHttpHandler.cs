using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    internal class FileIngestionHttpHandler : HttpHandler<IFileIngestionWebService>
    {
        public FileIngestionHttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, IFileIngestionWebService target)
            : base(messageService, workSubscriber, instanceSubscriber, target)
        {
        }
    }
}
