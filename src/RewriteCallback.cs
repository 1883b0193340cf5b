/*
 * Work step that RewriteTask repeats while it returns true.
 */
namespace RegCompact
{
	public interface RewriteCallback
	{
        bool Callback();
	}
}
