// Stand-in for the game's class that the patcher rewrites, which is not here and is not rebuilt:
// the plain placement that the patch's shared part does, with its four float locals in the order
// that the patch stores into them.
using UnityEngine;

public class CharaShapeCustomBase
{
    public void SetTattooOffsetAndTiling(Material material, string name, int texWidth, int texHeight, int width, int height, float x, float y)
    {
        float scaleX = (float)texWidth / width;
        float scaleY = (float)texHeight / height;
        float offsetX = -(x / texWidth) * scaleX;
        float offsetY = -((texHeight - y - height) / texHeight) * scaleY;
        material.SetTextureOffset(name, new Vector2(offsetX, offsetY));
        material.SetTextureScale(name, new Vector2(scaleX, scaleY));
    }
}
