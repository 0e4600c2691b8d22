/*
 * Declares AND/OR filter rule values and an unsigned minimum-maximum range pair.
 */
namespace com.branovik.agent.module.WinEventLogModule
{
    public enum FilterRule
    {
        AND = 0,
        OR = 1
    }

    internal struct NARange
    {
        public uint m_uiMin;
        public uint m_uiMax;
    }
}
