// Stand-in for the host platform's namespace Kingdee.BOS.Core.DynamicForm: the library only names it in a using line. Not the host's code.
namespace Kingdee.BOS.Core.DynamicForm
{
}
