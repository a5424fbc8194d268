namespace Sycorax.Behavior
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interactivity;

    public enum MaskType
    {
        /// <summary>
        /// 任意
        /// </summary>
        Any,
        /// <summary>
        /// 整数
        /// </summary>
        Integer,
        /// <summary>
        /// 小数
        /// </summary>
        Decimal
    }
}
