// Stand-in for the game's IL2CPP assemblies: the enums of the quests, deliveries, products, items,
// graffiti, variables and special customers, with the values src/ uses.

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed }
}

namespace Il2CppScheduleOne.Delivery
{
    public enum EDeliveryStatus { Pending, InTransit, InProgress, Delivered }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine }
}

namespace Il2CppScheduleOne.ItemFramework
{
    // In order of worth: the mod weighs a product by its index (0.8 + 0.1 a step).
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }
}

namespace Il2CppScheduleOne.Graffiti
{
    public enum ESprayColor { WhiteWhite, FireOrange }
}

namespace Il2CppScheduleOne.Variables
{
    public enum EVariableMode { Literal, Save }
    public enum EVariableReplicationMode { Local, TwoWay, All }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    // Not_Placed: no group has been current yet; NotVisiting: the days between visits;
    // Waiting_For_Accept: the next group is announced; Arrived: the group is in town.
    public enum SpecialCustomerPhase { Not_Placed, NotVisiting, Waiting_For_Accept, Arrived }
}
