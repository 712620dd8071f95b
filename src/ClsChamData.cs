/*
 * Holds one decoded device reply: its kind, a zero-based pin number and an integer value.
 */
namespace WrapperChameleon
{
    public class ClsChamData
    {

        public enum TypeData : uint
        {
            unk,
            adc,
            pin
        }

        public TypeData m_type = TypeData.unk;
        public int m_NumPin = -1;
        public int m_Value = 0;

    }
}
