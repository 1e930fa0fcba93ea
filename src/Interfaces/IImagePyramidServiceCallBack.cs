/*
 * One-way calls from the service to its client: the result of a finished operation, and an area of
 * a pyramid that changed.
 */
using System;
using System.Drawing;
using System.ServiceModel;

namespace Rendario.PyramidService.Interfaces
{
    public interface IImagePyramidServiceCallBack
    {
        [OperationContract(IsOneWay = true)]
        void ImagePyramidUpdateCompleted(ImagePyramidResults results);

        [OperationContract(IsOneWay = true)]
        void ImagePyramidChanged(Guid guid, Rectangle changedArea);
    }
}
