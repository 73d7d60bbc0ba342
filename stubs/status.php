<html><body>
<div class="server"><div class="terms">Red</div><div class="status">Online</div></div>
<div class="server"><div class="terms">Blue</div><div class="status">Online</div></div>
<div class="server"><div class="terms">Yellow</div><div class="status">Offline</div></div>
</body></html>
