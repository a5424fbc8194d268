/*
 * Identity pipeline step that only narrows an int to its low byte.
 */
namespace Themisto.Imaging.Pipeline
{
    public class NonePipeline : IPipeline
    {
        public byte Convert(int value)
        {
            return (byte)value;
        }
    }
}
