/*
 * Contract for DataWriter output, DataReader input and StringBuilder dumping.
 */
using System.Text;

namespace SM_NetworkCore
{
    public interface INetworkData
    {
        void WriteTo(DataWriter writer);

        void ReadFrom(DataReader reader);

        StringBuilder ToString(StringBuilder sb);
    }
}
