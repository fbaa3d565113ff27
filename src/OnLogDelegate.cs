/*
 * Declares a logging callback receiving a numeric level and text.
 */
namespace calravia.DrariVel
{
    public delegate void OnLogHandler(int curLevel, string text);

}
