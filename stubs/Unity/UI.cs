// Stand-in for Unity's UI package (UnityEngine.UI): components hold their state and raise their
// events; layout and drawing are inert. Not the real package.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class RawImage : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Selectable : UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class Toggle : Selectable { }
    public partial class Slider : Selectable { }
    public partial class Scrollbar : Selectable { }
    public partial class InputField : Selectable { }
    public partial class Dropdown : Selectable { }
    public partial class ScrollRect : UIBehaviour { }
    public partial class LayoutElement : UIBehaviour { }
    public partial class LayoutGroup : UIBehaviour { }
    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class GridLayoutGroup : LayoutGroup { }
    public partial class ContentSizeFitter : UIBehaviour { }
    public partial class Outline : UIBehaviour { }
    public partial class Shadow : UIBehaviour { }
    public partial class Mask : UIBehaviour { }
    public partial class RectMask2D : UIBehaviour { }
    public partial class CanvasScaler : UIBehaviour { }
    public partial class GraphicRaycaster : UIBehaviour { }
}
