/*
 * XNA content reader that fills a SharedResourceList<T> from a count followed by that many
 * shared-resource references.
 */
namespace Common
{
    using Microsoft.Xna.Framework.Content;

    public class SharedResourceListReader<T> : ContentTypeReader<SharedResourceList<T>>
    {
        protected override SharedResourceList<T> Read(ContentReader input, SharedResourceList<T> existingInstance)
        {
            if (existingInstance == null)
            {
                existingInstance = new SharedResourceList<T>();
            }

            int size = input.ReadInt32();
            for (int i = 0; i < size; ++i)
            {
                // Each item is added when the content reader resolves that shared resource, which
                // can happen after Read returns, so the list may be filled later.
                input.ReadSharedResource<T>(delegate(T item) { existingInstance.Add(item); });
            }

            return existingInstance;
        }
    }
}
