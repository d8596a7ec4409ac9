// PIT-11 (29) template text; settings can point PIT 29 at another file instead.
Informacja PIT-11 (29)
