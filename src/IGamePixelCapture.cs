/*
 * Declares a disposable source that hands out frames as OpenCV Mat objects.
 */
using System;
using OpenCvSharp;

namespace Obronex.Meter;

internal interface IGamePixelCapture : IDisposable
{
    Mat NextLatest();
}
