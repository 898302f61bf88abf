// Stand-in for the game's IL2CPP assemblies: the enums of the quests, deliveries, products,
// variables and special customers, with the values src/ uses.

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }
}

namespace Il2CppScheduleOne.Delivery
{
    public enum EDeliveryStatus { InTransit, Waiting, Completed, Pending, InProgress, Delivered }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine }
}

namespace Il2CppScheduleOne.Variables
{
    public enum EVariableMode { Literal, Save }
    public enum EVariableReplicationMode { Local, TwoWay, All }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    public enum SpecialCustomerPhase { Not_Placed, NotVisiting, Waiting_For_Accept, Arrived }
}
