/*
 * Declares a pipeline contract that converts one integer value to a single byte.
 */
namespace Themisto.Imaging.Pipeline
{
    public interface IPipeline
    {
        byte Convert(int value);
    }
}
