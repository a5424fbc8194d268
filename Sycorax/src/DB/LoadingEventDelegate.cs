/*
 * Declares a callback type that receives a LoadingStateArg describing a loading state.
 */
namespace Sycorax.DB
{
    public delegate void LoadingEventDelegate(LoadingStateArg args);
}
