<?php
// Stand-in kho server: is the user session still live?
require __DIR__ . '/../lib.php';
require_token();
$session = current_session($token);
if ($session === null) refuse(401, 'Phiên đăng nhập đã hết hạn.');
answer(session_answer($token, $session));
