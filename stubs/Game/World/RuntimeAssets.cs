// Stand-in for the game's assembly (not available here): the RuntimeAssets loading service.
using System.Collections;

namespace RuntimeAssets
{
    public class RuntimeAssetLoadingService
    {
        /// <summary>The game's loading coroutine: for now it yields once.</summary>
        public IEnumerator Initialize()
        {
            yield return null;
        }
    }
}
