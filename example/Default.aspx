<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Back end example</title></head>
<body>
    <p>Hello from the example site.</p>
    <form method="post" action="Default.aspx"><input name="q" /><button>Send</button></form>
</body>
</html>
