/*
 * Navigation contract: lists the page keys and navigates to a page by its key.
 */
using System.Collections.Generic;

namespace BackupBox.Common
{
    // 页面导航协议。
    public interface IPageFlow
    {
        IEnumerable<string> PageKeys { get; }
        void NavigateTo(string key);
    }
}
