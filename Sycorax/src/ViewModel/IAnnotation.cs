/*
 * Contract for an overlay drawn on a WPF Canvas that is added to and removed from a canvas, holds
 * a text Value, and is redrawn through Update.
 */
namespace Sycorax.ViewModel
{
    using System.Windows.Controls;

    public interface IAnnotation
    {
        /// <summary>
        /// 获取当前图片显示的比率，画图的时候根据这个比率进行图片的定位和大小的缩放
        /// </summary>
        double Scale { set; }

        /// <summary>
        /// Write-only like Scale, and AddElement receives the same transformation when it attaches
        /// the element.
        /// </summary>
        ImageViewModelBase.ImageTransformation Transform { set; }

        bool Show { get; set; }

        string Value { get; set; }

        /// <summary>
        /// 添加当前类
        /// </summary>
        void AddElement(Canvas canvas, double scale, ImageViewModelBase.ImageTransformation transform, bool show = true);

        void RemoveElement(Canvas canvas);

        /// <summary>
        /// 更新界面
        /// </summary>
        void Update();
    }
}
