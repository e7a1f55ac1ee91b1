using UnityEngine;
public interface Hoverable { }
public interface Interactable { }
public interface TextReceiver { }
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { public void TeleportTo() { } public void UpdateTeleport() { } public partial class MinorActionData { } }
public partial class BaseAI : MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class Tameable : MonoBehaviour { }
public partial class Sadle : MonoBehaviour { }
public partial class ItemDrop : MonoBehaviour { public partial class ItemData { } }
public partial class Inventory { }
public partial class Container : MonoBehaviour { public void Interact() { } }
public partial class Ship : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class MapTable : MonoBehaviour { }
public partial class Trader : MonoBehaviour { public partial class TradeItem { } }
public partial class StoreGui : MonoBehaviour { }
public partial class TeleportWorld : MonoBehaviour { public void Teleport() { } public void Interact() { } }
