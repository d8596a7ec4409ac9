// Copied into storage exactly as it stands, ending newline included, as a test checks.
Informacja PIT-11 (25)
