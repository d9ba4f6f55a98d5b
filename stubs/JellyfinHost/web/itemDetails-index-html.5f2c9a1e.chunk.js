// Stand-in for the web client's item details chunk: the details page template as a string.
window.itemDetailsTemplate = '<div class="page itemDetailPage"><h1 class="itemName"></h1><div class="mainDetailButtons focuscontainer-x"><button type="button" class="button-flat detailButton">Play</button></div><div id="similarCollapsible" class="verticalSection"><h2>More like this</h2></div></div>';
