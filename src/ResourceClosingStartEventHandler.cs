/*
 * Declares paired start and end callbacks, each taking one untyped argument.
 */
namespace calravia.DrariVel
{
    public delegate void ResourceClosingStartEventHandler(object arg);
    public delegate void ResourceClosingEndEventHandler(object arg);

}
