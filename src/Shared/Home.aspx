<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Home</title></head>
<body>
    <h2>Home</h2>
    <p>Choose a form from the menu.</p>
</body>
</html>
