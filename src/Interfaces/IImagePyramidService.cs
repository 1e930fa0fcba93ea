/*
 * Duplex WCF contract of the service; drawing and resizing report back through
 * IImagePyramidServiceCallBack rather than by return value.
 */
using System;
using System.ServiceModel;
using Rendario.PyramidService.Types;

namespace Rendario.PyramidService.Interfaces
{
    [ServiceContract(CallbackContract = typeof(IImagePyramidServiceCallBack))]
    public interface IImagePyramidService
    {
        [OperationContract]
        bool Ping();

        [OperationContract]
        void Quit();

        [OperationContract]
        void InitLogging(string logPath, string logNameSpec);

        [OperationContract]
        void SetLogLocation(string logPath);

        [OperationContract]
        void DrawImageToImagePyramid(ImagePyramidDrawImageOptions options);

        [OperationContract]
        void ResizeImagePyramid(ImagePyramidResizeOptions options);

        /// <summary>
        /// The tests show that after this call, a later draw under guid sees the pyramid as its
        /// files now stand.
        /// </summary>
        [OperationContract]
        void ImagePyramidUpdated(Guid guid);
    }
}
