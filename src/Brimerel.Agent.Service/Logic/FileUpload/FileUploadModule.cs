/*
 * Registers the file-upload services with Autofac, one shared instance of each per container, so
 * the uploader, the queue processor and the upload factory share one cancel flag, one IsRunning
 * flag and one completion subscription.
 */
using Autofac;
using Brimerel.Agent.Service.Contracts.Logic;

namespace Brimerel.Agent.Service.Logic.FileUpload
{

    internal class FileUploadModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CloudUploadValidator>().As<ICloudUploadValidator>().SingleInstance();
            builder.RegisterType<FileUploadFactory>().As<IFileUploadFactory>().SingleInstance();
            builder.RegisterType<UploadQueueProcessor>().As<IUploadQueueProcessor>().SingleInstance();
            builder.RegisterType<CloudUploader>().As<ICloudUploader>().SingleInstance();
            builder.RegisterType<SimpleFileUploadManager>().As<ISimpleFileUploadManager>().SingleInstance();
        }
    }
}
