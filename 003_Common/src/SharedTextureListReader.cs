/*
 * Content reader that fills a SharedTextureList<T>, reusing an instance supplied by the content
 * manager or creating a new one. It reads an Int32 count and then that many shared-resource
 * references. Each item is added through the callback when the reader resolves it, and the list is
 * returned.
 */
using Microsoft.Xna.Framework.Content;

namespace Common
{
    public class SharedTextureListReader<T> : ContentTypeReader<SharedTextureList<T>>
    {
        protected override SharedTextureList<T> Read(ContentReader input, SharedTextureList<T> existingInstance)
        {
            if (existingInstance == null)
            {
                existingInstance = new SharedTextureList<T>();
            }

            var count = input.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                input.ReadSharedResource<T>(item => existingInstance.Add(item));
            }

            return existingInstance;
        }
    }
}
