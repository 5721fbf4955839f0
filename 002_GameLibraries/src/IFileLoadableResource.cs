/*
 * Contract for resources read from an open file stream and later released, each step reporting
 * success as a bool.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using System.IO;

namespace Quail2D
{
    public interface IFileLoadableResource
    {
        bool LoadFromFile(FileStream Stream);
        bool Unload();
    }
}
