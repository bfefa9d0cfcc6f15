// Page script: Page.GetPageJS replaces each marked line with the page's code.
//****REPLACEGLOBALFUNCTION****//
//****REPLACEMENTFUNCTION****//
function renderdone() {
//****RELACEMENTCODE****//
//****CLICKEVENT****//
//****INPUTVALUECHANGEEVENT****//
}
function loadedevents(elementmodel) {
//****LOADEDEVENT****//
}
function valuechanged(m) {
//****VALUECHANGEDEVENT****//
}
