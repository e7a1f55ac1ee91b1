using UnityEngine;
public partial class Game : MonoBehaviour { public void Update() { } }
public partial class ZoneSystem : MonoBehaviour { public void Start() { } public partial struct SectorIndex { } }
public partial class EnvMan : MonoBehaviour { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZDOMan { public void GetPortalList() { } }
public partial class ZNetView : MonoBehaviour { }
public partial class ZSyncAnimation : MonoBehaviour { }
