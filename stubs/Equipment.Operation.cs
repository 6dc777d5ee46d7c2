// Stand-in for the host SDK's operation modes, lowest rights first.
namespace SDM.Equipment.Operation;

public enum OperationMode
{
    Operator,
    Administrator,
}
